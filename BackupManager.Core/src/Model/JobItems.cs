namespace BackupManager.Core.Model;

/// <summary>Разбиение задания на элементы, каждый из которых копируется отдельным архивом.</summary>
public static class JobItems
{
    /// <summary>Базы и 1С — всегда по одной базе; файлы — по папке, если так задано.</summary>
    public static bool IsPerItem(BackupJob job) => job.Kind switch
    {
        JobKind.Databases or JobKind.OneC => true,
        JobKind.Files => job.ArchivePerItem,
        _ => false,
    };

    /// <summary>Элементы задания; у задания не по элементам — само задание целиком.</summary>
    public static IReadOnlyList<JobItem> Of(BackupJob job)
    {
        if (!IsPerItem(job))
            return [new JobItem(job.Name, job)];

        var items = new List<JobItem>();
        if (job.Kind == JobKind.Databases && job.Database is { } database)
            items.AddRange(ForDatabases(job, database.Databases));

        if (job.Kind == JobKind.OneC && job.OneC is { } oneC)
            items.AddRange(oneC.Bases.Select(b => new JobItem(b.Name,
                job with { Sources = [], Database = null, OneC = oneC with { Bases = [b] } })));

        // Папки файлового задания и папки файловых баз 1С.
        if (job.Kind is JobKind.Files or JobKind.OneC)
            items.AddRange(job.Sources.Select(s => new JobItem(SourceName(job, s),
                job with { Sources = [s], Database = null, OneC = null })));

        return items;
    }

    /// <summary>Элементы для названных баз сервера задания.</summary>
    public static IReadOnlyList<JobItem> ForDatabases(BackupJob job, IReadOnlyList<string> databases) =>
        job.Database is not { } database
            ? []
            : databases.Select(name => new JobItem(name,
                job with { Sources = [], OneC = null, Database = database with { Databases = [name] } })).ToList();

    /// <summary>Что задание копирует на деле; вид задания, если он задан.</summary>
    public static EffectiveJobKind EffectiveKind(BackupJob job)
    {
        switch (job.Kind)
        {
            case JobKind.Files: return EffectiveJobKind.Files;
            case JobKind.Databases: return EffectiveJobKind.Databases;
            case JobKind.OneC: return EffectiveJobKind.OneC;
        }

        var parts = (job.Sources.Count > 0 ? 1 : 0) + (job.Database is not null ? 1 : 0) + (job.OneC is not null ? 1 : 0);
        return parts > 1 ? EffectiveJobKind.Mixed
            : job.Database is not null ? EffectiveJobKind.Databases
            : job.OneC is not null ? EffectiveJobKind.OneC
            : EffectiveJobKind.Files;
    }

    /// <summary>Имя папки; у одноимённых папок задания — с корнем в архиве, чтобы архивы не совпали.</summary>
    private static string SourceName(BackupJob job, BackupSource source)
    {
        var name = FolderName(source);
        return job.Sources.Count(s => string.Equals(FolderName(s), name, StringComparison.OrdinalIgnoreCase)) > 1
            ? $"{name} ({source.ArchiveRoot})"
            : name;
    }

    private static string FolderName(BackupSource source)
    {
        var path = source.Path.TrimEnd('\\', '/');
        var name = path[(path.LastIndexOfAny(['\\', '/']) + 1)..];
        return name.Length == 0 ? source.Path : name;
    }
}
