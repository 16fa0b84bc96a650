/*
 * Tells whether an active operation entry describes a backup or a restore.
 */
namespace BackupManager.Core.Ipc;

public enum ActiveOperationKind
{
    Backup,
    Restore
}
