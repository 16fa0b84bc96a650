/*
 * One row of run history: which run and job, timing, outcome and last phase reached, archive size,
 * hash and location, attempt count, error, warnings and the result for each storage.
 */
namespace BackupManager.Core.Model;

/// <summary>Строка истории запусков.</summary>
public sealed record BackupRunRecord
{
    public Guid RunId { get; init; }
    public Guid JobId { get; init; }
    public string JobName { get; init; } = string.Empty;
    public Guid? BackupId { get; init; }
    public DateTimeOffset StartedAtUtc { get; init; }
    public DateTimeOffset? CompletedAtUtc { get; init; }
    /// <summary>Время по расписанию; null у запуска вручную.</summary>
    public DateTimeOffset? ScheduledForUtc { get; init; }
    /// <summary>
    /// Status and LastPhase are enums that history stores as numbers, so reordering their members
    /// changes how existing rows read.
    /// </summary>
    public BackupStatus Status { get; init; }
    public BackupPhase? LastPhase { get; init; }
    public BackupType BackupType { get; init; }
    public long FileCount { get; init; }
    public long TotalBytes { get; init; }
    public long ArchiveSizeBytes { get; init; }
    public string? ArchiveSha256 { get; init; }
    public string? ArchiveFileName { get; init; }
    public string? RemotePath { get; init; }
    /// <summary>Архива этого запуска больше нет в хранилище.</summary>
    public bool RemoteFileMissing { get; init; }
    public int AttemptCount { get; init; }
    public ErrorCategory? ErrorCategory { get; init; }
    public string? ErrorMessage { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = [];
    /// <summary>
    /// One StorageDelivery per storage of the job; Index 0 is the main storage.
    /// </summary>
    public IReadOnlyList<StorageDelivery> Storages { get; init; } = [];
}
