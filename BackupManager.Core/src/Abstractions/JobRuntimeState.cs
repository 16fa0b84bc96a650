namespace BackupManager.Core.Abstractions;

/// <summary>Состояние планировщика для одного задания.</summary>
public sealed record JobRuntimeState
{
    public Guid JobId { get; init; }

    /// <summary>До какого момента расписание уже разобрано.</summary>
    public DateTimeOffset? ScheduleProcessedUpToUtc { get; init; }

    public DateTimeOffset? LastMissedNotifiedForUtc { get; init; }

    public DateTimeOffset? LastScheduledRunUtc { get; init; }

    /// <summary>Когда повторить запуск после неудачи; null — повтор не назначен.</summary>
    public DateTimeOffset? RetryAfterFailureUtc { get; init; }
}
