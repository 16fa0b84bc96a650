using BackupManager.Core.Model;

namespace BackupManager.Core.Events;

/// <summary>Контроль выполнения: успешных копий нет дольше ожидаемого.</summary>
public sealed record BackupWatchdogWarningEvent : NotificationEvent
{
    public override NotificationKind Kind => NotificationKind.BackupWatchdogWarning;

    /// <summary>Совпадает с ключом записи контроля выполнения: «{JobId}:watchdog».</summary>
    public override string? DeduplicationKey => $"{Scope}:watchdog";

    public TimeSpan TimeSinceLastSuccess { get; init; }

    public TimeSpan ExpectedInterval { get; init; }

    public DateTimeOffset? LastSuccessUtc { get; init; }

    public JobHealthState Health { get; init; }

    public string? Reason { get; init; }
}
