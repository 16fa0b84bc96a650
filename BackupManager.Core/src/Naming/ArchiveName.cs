using BackupManager.Core.Model;

namespace BackupManager.Core.Naming;

/// <summary>Разобранное имя архива.</summary>
public sealed record ArchiveName
{
    public string JobName { get; init; } = string.Empty;

    /// <summary>Метка задания в имени: первые знаки его идентификатора.</summary>
    public string JobTag { get; init; } = string.Empty;

    /// <summary>Местное время создания, как в имени.</summary>
    public DateTime LocalTimestamp { get; init; }

    public BackupType Type { get; init; }

    /// <summary>Ресурс копии «по отдельности» (папка или база); null — копия всего задания.</summary>
    public string? ItemName { get; init; }

    /// <summary>Архив этого задания — по метке в имени.</summary>
    public bool BelongsTo(Guid jobId) => string.Equals(JobTag, ArchiveNaming.JobTag(jobId), StringComparison.OrdinalIgnoreCase);
}
