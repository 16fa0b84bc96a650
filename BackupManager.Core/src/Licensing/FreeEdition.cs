using BackupManager.Core.Model;

namespace BackupManager.Core.Licensing;

/// <summary>
/// Бесплатная редакция: задания «Файлы и папки», одно хранилище у задания, хранилища FTP, FTPS и сетевая
/// папка (или папка на диске), выполняются не больше трёх таких заданий. Теневая копия не включается
/// (её снимает запуск копии).
/// </summary>
public static class FreeEdition
{
    private const int MaxJobs = 3;

    /// <summary>Вид хранилища, открытый бесплатной редакции.</summary>
    public static bool AllowsStorage(StorageKind kind)
        => kind is StorageKind.Ftp or StorageKind.Ftps or StorageKind.FtpsExplicit or StorageKind.NetworkShare;

    /// <summary>Чем задание выходит за рамки бесплатной редакции; null — ничем.</summary>
    public static string? Problem(BackupJob job)
    {
        if (JobItems.EffectiveKind(job) != EffectiveJobKind.Files)
            return "Копии баз данных и 1С — в полной версии. В бесплатной редакции — задания «Файлы и папки».";
        if (job.AdditionalStorages.Count > 0)
            return "В бесплатной редакции у задания одно хранилище.";
        return AllowsStorage(job.Storage.Kind)
            ? null
            : $"Хранилище {job.Storage.Kind} — в полной версии. В бесплатной редакции — FTP, FTPS и сетевая папка или папка на диске.";
    }

    /// <summary>Не выйдет ли за рамки число заданий, если сохранить <paramref name="job"/> к остальным; null — не выйдет.</summary>
    public static string? SaveProblem(BackupJob job, IReadOnlyList<BackupJob> others)
        => job.Enabled && others.Count(IsRunnableKind) >= MaxJobs
            ? $"Бесплатная редакция выполняет не больше {MaxJobs} заданий: отключите или удалите одно из прежних."
            : null;

    /// <summary>Задания, которые бесплатная редакция выполняет: первые три включённых простых по порядку списка.</summary>
    public static IReadOnlySet<Guid> RunnableJobs(IReadOnlyList<BackupJob> jobs)
        => jobs.Where(IsRunnableKind).Take(MaxJobs).Select(job => job.Id).ToHashSet();

    private static bool IsRunnableKind(BackupJob job) => job.Enabled && Problem(job) is null;
}
