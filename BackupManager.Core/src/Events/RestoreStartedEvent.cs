/*
 * A notification that a restore began, identified by RestoreId, with the archive being read and
 * the destination folder.
 */
namespace BackupManager.Core.Events;

public sealed record RestoreStartedEvent : NotificationEvent
{
    public override NotificationKind Kind => NotificationKind.RestoreStarted;

    public Guid RestoreId { get; init; }

    public string ArchiveFileName { get; init; } = string.Empty;

    public string DestinationPath { get; init; } = string.Empty;
}
