/*
 * A notification of an error in one component of the service.
 */
namespace BackupManager.Core.Events;

public sealed record ServiceErrorEvent : NotificationEvent
{
    public override NotificationKind Kind => NotificationKind.ServiceError;

    /// <summary>
    /// Example: with no JobId and Component "Scheduler", the key is "service:service:Scheduler".
    /// </summary>
    public override string? DeduplicationKey => $"{Scope}:service:{Component}";

    public string Component { get; init; } = string.Empty;

    public string Reason { get; init; } = string.Empty;
}
