using System.Collections.Concurrent;
using BackupManager.Core.Model;

namespace BackupManager.Application.Scheduling;

public static class ScheduleCalculator
{
    /// <summary>
    /// Bounds the day-by-day search to 801 days. A schedule whose next match is further away, such
    /// as a long EveryNMonths interval or a distant anchor, yields null.
    /// </summary>
    private const int MaxLookaheadDays = 800;

    public static DateTimeOffset? GetNextRun(ScheduleDefinition schedule, DateTimeOffset afterUtc, TimeZoneInfo timeZone)
    {
        if (schedule.Kind == ScheduleKind.Manual)
        {
            return null;
        }

        var localAfter = TimeZoneInfo.ConvertTime(afterUtc, timeZone);
        var date = localAfter.Date;
        // Every branch yields ascending times, so the first candidate after afterUtc is the
        // earliest run that day.
        var times = GetTimesOfDay(schedule);
        for (var i = 0; i <= MaxLookaheadDays; i++)
        {
            if (MatchesDay(schedule, date))
            {
                foreach (var tod in times)
                {
                    var candidateUtc = ToUtc(date, tod, timeZone);
                    // Strictly later, so a run exactly at afterUtc is skipped. GetRunsBetween
                    // depends on this to advance its cursor without returning the same run twice.
                    if (candidateUtc > afterUtc)
                    {
                        return candidateUtc;
                    }
                }
            }

            date = date.AddDays(1);
        }

        return null;
    }

    /// <summary>
    /// All times of day that apply: the primary TimeOfDay plus any ExtraTimesOfDay. When intra-day interval
    /// scheduling is on, the primary time drives every IntervalMinutes step until end-of-day.
    /// </summary>
    public static IReadOnlyList<TimeSpan> GetTimesOfDay(ScheduleDefinition schedule) => schedule.Kind == ScheduleKind.EveryNHoursMinutes
        ? ExpandInterval(schedule)
        : schedule.ExtraTimesOfDay.Count == 0
            ? [schedule.TimeOfDay]
            : [.. schedule.ExtraTimesOfDay.Prepend(schedule.TimeOfDay).Where(t => t >= TimeSpan.Zero && t < TimeSpan.FromDays(1)).Distinct().OrderBy(t => t)];

    // Every IntervalMinutes step from TimeOfDay through the rest of the day (capped just below midnight).
    // An interval below one minute is treated as one minute; if the start is at/after midnight, fall back
    // to just the single TimeOfDay.
    private static IReadOnlyList<TimeSpan> ExpandInterval(ScheduleDefinition schedule)
    {
        // A zero or negative IntervalMinutes would otherwise stop t from advancing and loop
        // forever.
        var step = TimeSpan.FromMinutes(Math.Max(1, schedule.IntervalMinutes));
        var times = new List<TimeSpan>();
        for (var t = schedule.TimeOfDay; t < TimeSpan.FromDays(1); t += step)
        {
            times.Add(t);
        }

        return times.Count == 0 ? [schedule.TimeOfDay] : times;
    }

    public static IReadOnlyList<DateTimeOffset> GetRunsBetween(
        ScheduleDefinition schedule,
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        TimeZoneInfo timeZone)
    {
        if (schedule.Kind == ScheduleKind.Manual || toUtc <= fromUtc)
        {
            return Array.Empty<DateTimeOffset>();
        }

        var runs = new List<DateTimeOffset>();
        var cursor = fromUtc;
        // Caps the result at 1600 runs. A one-minute interval produces 1440 runs a day, so longer
        // ranges come back truncated.
        for (var i = 0; i < 1600; i++)
        {
            var next = GetNextRun(schedule, cursor, timeZone);
            // The range excludes fromUtc and includes toUtc.
            if (next is null || next > toUtc)
            {
                break;
            }

            runs.Add(next.Value);
            cursor = next.Value;
        }

        return runs;
    }

    public static TimeSpan GetExpectedInterval(ScheduleDefinition schedule)
    {
        // A positive ExpectedInterval overrides the value derived from the kind. Null, zero or
        // negative values fall through.
        if (schedule.ExpectedInterval is { } expected && expected > TimeSpan.Zero)
        {
            return expected;
        }

        var baseInterval = schedule.Kind switch
        {
            ScheduleKind.Daily => TimeSpan.FromDays(1),
            ScheduleKind.EveryNHoursMinutes => TimeSpan.FromDays(1),
            ScheduleKind.Weekly => GetWeeklyInterval(schedule.DaysOfWeek),
            ScheduleKind.Monthly => TimeSpan.FromDays(31),
            ScheduleKind.EveryNDays => TimeSpan.FromDays(Math.Max(1, schedule.IntervalDays)),
            ScheduleKind.EveryNMonths => TimeSpan.FromDays(31 * Math.Max(1, schedule.IntervalMonths)),
            _ => TimeSpan.Zero
        };

        // Manual and unknown kinds report no expected interval.
        if (baseInterval == TimeSpan.Zero)
        {
            return TimeSpan.Zero;
        }

        // With multiple times per day, the largest gap between consecutive runs is the effective
        // interval ("how long can a line go silent" judged against every one of those times, not
        // just the primary one).
        var times = GetTimesOfDay(schedule);
        if (times.Count <= 1)
        {
            return baseInterval;
        }

        var maxGap = TimeSpan.Zero;
        for (var i = 0; i < times.Count; i++)
        {
            // The last time wraps to the first time of the next period. Example: daily times 02:00
            // and 20:00 give gaps of 18h and 24h - 20h + 2h = 6h, so the result is 18h.
            var gap = i + 1 < times.Count ? times[i + 1] - times[i] : baseInterval - times[i] + times[0];
            maxGap = gap > maxGap ? gap : maxGap;
        }

        return maxGap;
    }

    public static TimeZoneInfo ResolveTimeZone(ScheduleDefinition schedule)
    {
        if (string.IsNullOrWhiteSpace(schedule.TimeZoneId))
        {
            return TimeZoneInfo.Local;
        }

        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(schedule.TimeZoneId);
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            return TimeZoneInfo.Local;
        }
    }

    /// <summary>
    /// A Weekly schedule with no days listed runs on Mondays.
    /// </summary>
    private static bool MatchesDay(ScheduleDefinition schedule, DateTime localDate) => schedule.Kind switch
    {
        ScheduleKind.Daily => true,
        ScheduleKind.EveryNHoursMinutes => true, // a new cycle begins each day at the first interval time
        ScheduleKind.Weekly => schedule.DaysOfWeek.Count == 0
            ? localDate.DayOfWeek == DayOfWeek.Monday
            : schedule.DaysOfWeek.Contains(localDate.DayOfWeek),
        ScheduleKind.Monthly => localDate.Day == EffectiveDayOfMonth(schedule.DayOfMonth, localDate),
        ScheduleKind.EveryNDays => MatchesEveryNDays(schedule, localDate),
        ScheduleKind.EveryNMonths => MatchesEveryNMonths(schedule, localDate),
        _ => false
    };

    // A missing AnchorDate falls back to a fixed 2000-01-01 epoch, so cycles stay stable across
    // restarts instead of reshuffling every time the schedule is evaluated.
    private static DateTime Anchor(ScheduleDefinition schedule) =>
        schedule.AnchorDate?.ToDateTime(TimeOnly.MinValue) ?? new DateTime(2000, 1, 1);

    private static bool MatchesEveryNDays(ScheduleDefinition schedule, DateTime localDate)
    {
        var interval = Math.Max(1, schedule.IntervalDays);
        var anchor = Anchor(schedule).Date;
        var daysSinceAnchor = (localDate.Date - anchor).Days;
        // Dates before the anchor never match, which keeps the modulo from working on negative
        // counts.
        if (daysSinceAnchor < 0)
        {
            return false;
        }

        return daysSinceAnchor % interval == 0;
    }

    private static bool MatchesEveryNMonths(ScheduleDefinition schedule, DateTime localDate)
    {
        var interval = Math.Max(1, schedule.IntervalMonths);
        var anchor = Anchor(schedule).Date;
        // Days before the anchor's month never match.
        if (localDate.Date < new DateTime(anchor.Year, anchor.Month, 1))
        {
            return false;
        }

        // Example: anchor 2023-11 and date 2024-02 give 12 + (2 - 11) = 3 months.
        var monthsSinceAnchor = ((localDate.Year - anchor.Year) * 12) + (localDate.Month - anchor.Month);
        return monthsSinceAnchor >= 0
            && monthsSinceAnchor % interval == 0
            && localDate.Day == EffectiveDayOfMonth(schedule.DayOfMonth, localDate);
    }

    // Clamps, rather than errors, a configured day that does not exist in the month being evaluated
    // (e.g. day 31 during February is treated as day 28/29).
    private static int EffectiveDayOfMonth(int configuredDay, DateTime localDate)
    {
        var daysInMonth = DateTime.DaysInMonth(localDate.Year, localDate.Month);
        return Math.Clamp(configuredDay, 1, daysInMonth);
    }

    // Handles daylight-saving edges explicitly: a non-existent wall-clock time is shifted forward to
    // the first valid minute after the gap (so a run scheduled inside a spring-forward gap still
    // becomes due once the gap has passed); an ambiguous (fall-back) time uses the larger of the two
    // possible offsets, i.e. resolves to the EARLIER of the two occurrences.
    private static DateTimeOffset ToUtc(DateTime localDate, TimeSpan timeOfDay, TimeZoneInfo timeZone)
    {
        // Unspecified kind makes the TimeZoneInfo calls read this as a wall-clock time in timeZone
        // rather than in the machine's zone or UTC. It also keeps the DateTimeOffset constructor
        // from rejecting an offset that differs from the machine's.
        var local = DateTime.SpecifyKind(localDate.Date + timeOfDay, DateTimeKind.Unspecified);
        if (timeZone.IsInvalidTime(local))
        {
            for (var minutes = 1; minutes <= 24 * 60; minutes++)
            {
                var probe = local.AddMinutes(minutes);
                if (!timeZone.IsInvalidTime(probe))
                {
                    local = probe;
                    break;
                }
            }
        }

        if (timeZone.IsAmbiguousTime(local))
        {
            // Example: 02:30 with offsets +02:00 and +01:00 gives 00:30Z or 01:30Z. Max picks
            // +02:00, which is 00:30Z.
            var laterOffset = timeZone.GetAmbiguousTimeOffsets(local).Max();
            return new DateTimeOffset(local, laterOffset).ToUniversalTime();
        }

        return new DateTimeOffset(local, timeZone.GetUtcOffset(local)).ToUniversalTime();
    }

    private static TimeSpan GetWeeklyInterval(IReadOnlyList<DayOfWeek> days)
    {
        if (days.Count == 0)
        {
            return TimeSpan.FromDays(7);
        }

        var ordered = days.Select(d => (int)d).Distinct().OrderBy(d => d).ToList();
        if (ordered.Count == 1)
        {
            return TimeSpan.FromDays(7);
        }

        var maxGap = 0;
        for (var i = 0; i < ordered.Count; i++)
        {
            var current = ordered[i];
            // DayOfWeek runs from Sunday = 0 to Saturday = 6, and the wrap adds 7. Example:
            // Monday(1) and Friday(5) give gaps of 4 and 1 + 7 - 5 = 3, so the result is 4 days.
            var next = i + 1 < ordered.Count ? ordered[i + 1] : ordered[0] + 7;
            maxGap = Math.Max(maxGap, next - current);
        }

        return TimeSpan.FromDays(maxGap);
    }
}
