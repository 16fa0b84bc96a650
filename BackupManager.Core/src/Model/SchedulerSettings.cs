namespace BackupManager.Core.Model;

public sealed record SchedulerSettings
{
    /// <summary>Запуски по расписанию приостановлены.</summary>
    public bool Paused { get; init; }
    public TimeSpan TickInterval { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan WatchdogInterval { get; init; } = TimeSpan.FromMinutes(15);
    /// <summary>Во сколько раз ожидаемый интервал можно превысить, прежде чем задание просрочено.</summary>
    public double WatchdogOverdueFactor { get; init; } = 1.5;
}
