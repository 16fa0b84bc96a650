/*
 * Checks ScheduleCalculator.GetNextRun for each schedule kind from a given instant. Times are
 * parsed with a UTC offset, and a null expected value means there is no next run.
 */
using BackupManager.Application.Scheduling;
using BackupManager.Core.Model;

namespace BackupManager.Tests.Application;

/// <summary>Следующий запуск по каждому виду расписания.</summary>
public sealed class ScheduleCalculatorTests
{
    private static readonly TimeSpan Nine = TimeSpan.FromHours(9);

    /// <summary>
    /// Worked cases: Wednesday 15 January to the next Monday or Friday gives Friday the 17th. Day
    /// 31 in February falls back to the 28th. Every 90 minutes from 08:00 runs 09:30 and then
    /// 11:00. Every 600 minutes from 08:00 runs at 18:00 and then restarts at 08:00 the next day.
    /// Every 3 days from the 14th gives the 17th. Every 2 months from December gives 5 February.
    /// Berlin's 03:00 summer time is 01:00 UTC.
    /// </summary>
    public static TheoryData<ScheduleDefinition, string, string?> Cases => new()
    {
        { new() { Kind = ScheduleKind.Manual }, "2025-01-15T10:00Z", null },
        { new() { Kind = ScheduleKind.Daily, TimeOfDay = Nine }, "2025-01-15T10:00Z", "2025-01-16T09:00Z" },
        { new() { Kind = ScheduleKind.Daily, TimeOfDay = Nine, ExtraTimesOfDay = [TimeSpan.FromHours(11)] }, "2025-01-15T10:00Z", "2025-01-15T11:00Z" },
        { new() { Kind = ScheduleKind.Weekly, TimeOfDay = Nine, DaysOfWeek = [DayOfWeek.Monday, DayOfWeek.Friday] }, "2025-01-15T10:00Z", "2025-01-17T09:00Z" },
        { new() { Kind = ScheduleKind.Monthly, TimeOfDay = Nine, DayOfMonth = 31 }, "2025-02-10T10:00Z", "2025-02-28T09:00Z" },
        { new() { Kind = ScheduleKind.EveryNHoursMinutes, TimeOfDay = TimeSpan.FromHours(8), IntervalMinutes = 90 }, "2025-01-15T10:00Z", "2025-01-15T11:00Z" },
        { new() { Kind = ScheduleKind.EveryNHoursMinutes, TimeOfDay = TimeSpan.FromHours(8), IntervalMinutes = 600 }, "2025-01-15T19:00Z", "2025-01-16T08:00Z" },
        { new() { Kind = ScheduleKind.EveryNDays, TimeOfDay = Nine, IntervalDays = 3, AnchorDate = new DateOnly(2025, 1, 14) }, "2025-01-15T10:00Z", "2025-01-17T09:00Z" },
        { new() { Kind = ScheduleKind.EveryNMonths, TimeOfDay = Nine, IntervalMonths = 2, DayOfMonth = 5, AnchorDate = new DateOnly(2024, 12, 1) }, "2025-01-15T10:00Z", "2025-02-05T09:00Z" },
        // 02:30 30 марта в Берлине не бывает: запуск — в 03:00 летнего времени.
        { new() { Kind = ScheduleKind.Daily, TimeOfDay = TimeSpan.FromMinutes(150), TimeZoneId = "Europe/Berlin" }, "2025-03-29T12:00Z", "2025-03-30T01:00Z" },
    };

    [Theory]
    [MemberData(nameof(Cases))]
    public void Next_run_of_each_schedule_kind(ScheduleDefinition schedule, string after, string? expected)
    {
        // A schedule without a zone is resolved as UTC, while GetNextRun still receives the
        // schedule unchanged.
        var zone = ScheduleCalculator.ResolveTimeZone(schedule with { TimeZoneId = schedule.TimeZoneId ?? "UTC" });
        var next = ScheduleCalculator.GetNextRun(schedule, DateTimeOffset.Parse(after), zone);
        Assert.Equal(expected is null ? null : DateTimeOffset.Parse(expected), next);
    }
}
