/*
 * A notification that a backup run began; ScheduledForUtc is null when the event gives no schedule
 * time.
 */
namespace BackupManager.Core.Events;

public sealed record BackupStartedEvent : NotificationEvent
{
    public override NotificationKind Kind => NotificationKind.BackupStarted;

    public DateTimeOffset? ScheduledForUtc { get; init; }
}
