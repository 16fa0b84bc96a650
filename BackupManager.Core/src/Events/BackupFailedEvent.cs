/*
 * A notification of a failed backup run: error category, reason texts, attempt counts and the
 * phase where it stopped.
 */
using BackupManager.Core.Model;

namespace BackupManager.Core.Events;

/// <summary>
/// Keeps the base null deduplication key, so each failure is reported on its own.
/// </summary>
public sealed record BackupFailedEvent : NotificationEvent
{
    public override NotificationKind Kind => NotificationKind.BackupFailed;

    public ErrorCategory Category { get; init; }

    public string Reason { get; init; } = string.Empty;

    public string? TechnicalSummary { get; init; }

    public int AttemptsMade { get; init; }

    public int MaxAttempts { get; init; }

    public BackupPhase? FailedPhase { get; init; }
}
