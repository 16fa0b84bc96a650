using BackupManager.Core.Abstractions;

namespace BackupManager.Core.Model;

/// <summary>Сведения о копии: backup.json в архиве и файл рядом с архивом в хранилище.</summary>
public sealed record BackupMetadata
{
    /// <summary>База или папка, если задание копирует каждый элемент отдельным архивом.</summary>
    public string? ItemName { get; init; }
    public Guid BackupId { get; init; }
    public Guid RunId { get; init; }
    public Guid JobId { get; init; }
    public string JobName { get; init; } = string.Empty;
    public DateTimeOffset CreatedAtUtc { get; init; }
    public DateTimeOffset? CompletedAtUtc { get; init; }
    public BackupType BackupType { get; init; }
    /// <summary>Цепочка копий с изменениями; null у отдельной полной копии.</summary>
    public Guid? ChainId { get; init; }
    public int? ChainIndex { get; init; }
    /// <summary>Архив, относительно которого сняты изменения.</summary>
    public string? BaseArchiveFileName { get; init; }
    public DateTimeOffset? ChangesSinceUtc { get; init; }
    public string AppVersion { get; init; } = string.Empty;
    public string MachineName { get; init; } = string.Empty;
    public string ArchiveFileName { get; init; } = string.Empty;
    public IReadOnlyList<BackupSourceMetadata> Sources { get; init; } = [];
    public IReadOnlyList<DatabaseDumpMetadata> Databases { get; init; } = [];
    public bool Encrypted { get; init; }
    public long FileCount { get; init; }
    public long TotalBytes { get; init; }
    /// <summary>Файлы, которые не удалось прочитать, с причиной.</summary>
    public IReadOnlyList<string> SkippedFiles { get; init; } = [];
    public string? ArchiveSha256 { get; init; }
    public long ArchiveSizeBytes { get; init; }
}
