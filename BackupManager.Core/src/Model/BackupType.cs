/*
 * Backup kind; archive names encode it as full, incr or diff.
 */
namespace BackupManager.Core.Model;

public enum BackupType
{
    Full,
    Incremental,
    Differential
}
