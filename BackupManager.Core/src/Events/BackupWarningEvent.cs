/*
 * A notification carrying warning texts; Warnings defaults to empty, and the event is not
 * deduplicated.
 */
namespace BackupManager.Core.Events;

public sealed record BackupWarningEvent : NotificationEvent
{
    public override NotificationKind Kind => NotificationKind.BackupWarning;

    public IReadOnlyList<string> Warnings { get; init; } = [];
}
