namespace BackupManager.Core.Model;

public sealed record ScheduleDefinition
{
    public ScheduleKind Kind { get; init; }
    public TimeSpan TimeOfDay { get; init; }
    /// <summary>Дополнительные времена запуска в те же дни.</summary>
    public IReadOnlyList<TimeSpan> ExtraTimesOfDay { get; init; } = [];
    public IReadOnlyList<DayOfWeek> DaysOfWeek { get; init; } = [];
    public int DayOfMonth { get; init; } = 1;
    public int IntervalMinutes { get; init; } = 60;
    public int IntervalDays { get; init; } = 1;
    public int IntervalMonths { get; init; } = 1;
    /// <summary>День отсчёта для «каждые N дней / месяцев».</summary>
    public DateOnly? AnchorDate { get; init; }
    /// <summary>Часовой пояс расписания; null — местный.</summary>
    public string? TimeZoneId { get; init; }
    /// <summary>Ожидаемый интервал между копиями, если он задан явно.</summary>
    public TimeSpan? ExpectedInterval { get; init; }
    /// <summary>Пропущенный (служба была остановлена) запуск выполнить при старте.</summary>
    public bool RunMissed { get; init; }
}
