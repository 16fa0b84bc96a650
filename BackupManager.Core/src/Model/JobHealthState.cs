/*
 * Health state of a job, from ok to problem.
 */
namespace BackupManager.Core.Model;

public enum JobHealthState
{
    Ok,
    Disabled,
    Running,
    Overdue,
    Problem
}
