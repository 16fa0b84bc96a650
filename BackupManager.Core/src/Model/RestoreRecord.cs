/*
 * One row of restore history: which archive was restored and where to, timing, outcome, per-file
 * counts, bytes restored, error and warnings.
 */
namespace BackupManager.Core.Model;

/// <summary>Строка истории восстановлений.</summary>
public sealed record RestoreRecord
{
    public Guid RestoreId { get; init; }
    /// <summary>
    /// Nullable, so a row can exist without a link to a backup or job.
    /// </summary>
    public Guid? BackupId { get; init; }
    public Guid? JobId { get; init; }
    public string ArchiveFileName { get; init; } = string.Empty;
    public DateTimeOffset StartedAtUtc { get; init; }
    public DateTimeOffset? CompletedAtUtc { get; init; }
    public string DestinationPath { get; init; } = string.Empty;
    /// <summary>
    /// Stored as a number, so RestoreStatus members must keep their order.
    /// </summary>
    public RestoreStatus Status { get; init; }
    public long FilesRestored { get; init; }
    public long FilesSkipped { get; init; }
    public long FilesOverwritten { get; init; }
    public long FilesFailed { get; init; }
    public long BytesRestored { get; init; }
    public ErrorCategory? ErrorCategory { get; init; }
    public string? ErrorMessage { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = [];
}
