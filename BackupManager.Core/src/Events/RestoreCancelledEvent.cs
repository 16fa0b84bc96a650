/*
 * A notification that a restore was cancelled, naming the restore id and its archive file; it is
 * not deduplicated.
 */
namespace BackupManager.Core.Events;

public sealed record RestoreCancelledEvent : NotificationEvent
{
    public override NotificationKind Kind => NotificationKind.RestoreCancelled;

    public Guid RestoreId { get; init; }

    public string ArchiveFileName { get; init; } = string.Empty;
}
