/*
 * A notification that a scheduled run was missed while the service was stopped.
 */
namespace BackupManager.Core.Events;

/// <summary>Запуск по расписанию пропущен, пока служба не работала.</summary>
public sealed record BackupMissedEvent : NotificationEvent
{
    public override NotificationKind Kind => NotificationKind.BackupMissed;

    /// <summary>
    /// Scope is the job id, or "service" when JobId is null, so every missed run of one job shares
    /// the key "{JobId}:missed".
    /// </summary>
    public override string? DeduplicationKey => $"{Scope}:missed";

    public DateTimeOffset ScheduledForUtc { get; init; }

    public DateTimeOffset ServiceStartedAtUtc { get; init; }

    public bool WillRunNow { get; init; }

    public string Reason { get; init; } = string.Empty;
}
