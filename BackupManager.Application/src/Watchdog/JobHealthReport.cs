using BackupManager.Core.Model;

namespace BackupManager.Application.Watchdog;

/// <summary>Живы ли копии задания: состояние, причина и сроки.</summary>
public sealed record JobHealthReport
{
    public Guid JobId { get; init; }
    public string JobName { get; init; } = string.Empty;
    public JobHealthState State { get; init; }
    public string? Reason { get; init; }
    public DateTimeOffset? LastSuccessUtc { get; init; }
    public DateTimeOffset? LastAttemptUtc { get; init; }
    public DateTimeOffset? NextRunUtc { get; init; }
    public TimeSpan? TimeSinceLastSuccess { get; init; }
    public TimeSpan ExpectedInterval { get; init; }

    /// <summary>Копий нет дольше ожидаемого или последний запуск не удался.</summary>
    public bool IsProblem => State is JobHealthState.Problem or JobHealthState.Overdue;
}
