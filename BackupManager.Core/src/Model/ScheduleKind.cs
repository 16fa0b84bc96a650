/*
 * How a job's schedule repeats, from manual only to every N months.
 */
namespace BackupManager.Core.Model;

public enum ScheduleKind
{
    Manual,
    Daily,
    Weekly,
    Monthly,
    EveryNHoursMinutes,
    EveryNDays,
    EveryNMonths
}
