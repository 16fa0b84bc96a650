/*
 * A notification of a completed restore, with file counters and duration.
 */
namespace BackupManager.Core.Events;

public sealed record RestoreSucceededEvent : NotificationEvent
{
    public override NotificationKind Kind => NotificationKind.RestoreSucceeded;

    public Guid RestoreId { get; init; }

    public string ArchiveFileName { get; init; } = string.Empty;

    public string DestinationPath { get; init; } = string.Empty;

    /// <summary>
    /// Restored, skipped and overwritten files are kept as separate counters, each a long, so large
    /// restores do not overflow them.
    /// </summary>
    public long FilesRestored { get; init; }

    public long FilesSkipped { get; init; }

    public long FilesOverwritten { get; init; }

    public TimeSpan Duration { get; init; }
}
