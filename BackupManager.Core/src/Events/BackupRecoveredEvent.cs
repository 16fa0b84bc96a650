/*
 * A notification that backups work again after an outage, with how long it lasted and the last
 * success before it.
 */
namespace BackupManager.Core.Events;

public sealed record BackupRecoveredEvent : NotificationEvent
{
    public override NotificationKind Kind => NotificationKind.BackupRecovered;

    public TimeSpan OutageDuration { get; init; }

    public DateTimeOffset? LastSuccessBeforeOutageUtc { get; init; }
}
