/*
 * A notification that a storage host could not be reached.
 */
namespace BackupManager.Core.Events;

public sealed record StorageUnavailableEvent : NotificationEvent
{
    public override NotificationKind Kind => NotificationKind.StorageUnavailable;

    /// <summary>
    /// Keyed per scope and host; for example, a job-less event for host "nas" gives
    /// "service:storage:nas".
    /// </summary>
    public override string? DeduplicationKey => $"{Scope}:storage:{Host}";

    public string Host { get; init; } = string.Empty;

    public string Reason { get; init; } = string.Empty;
}
