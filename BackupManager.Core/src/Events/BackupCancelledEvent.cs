/*
 * A notification that a backup run was cancelled, with an optional phase.
 */
using BackupManager.Core.Model;

namespace BackupManager.Core.Events;

public sealed record BackupCancelledEvent : NotificationEvent
{
    public override NotificationKind Kind => NotificationKind.BackupCancelled;

    /// <summary>
    /// Nullable, so an event may carry no phase.
    /// </summary>
    public BackupPhase? CancelledPhase { get; init; }
}
