/*
 * A notification of a failed restore, with the archive name, error category and reason; it keeps
 * the base null deduplication key.
 */
using BackupManager.Core.Model;

namespace BackupManager.Core.Events;

public sealed record RestoreFailedEvent : NotificationEvent
{
    public override NotificationKind Kind => NotificationKind.RestoreFailed;

    public Guid RestoreId { get; init; }

    public string ArchiveFileName { get; init; } = string.Empty;

    public ErrorCategory Category { get; init; }

    public string Reason { get; init; } = string.Empty;
}
