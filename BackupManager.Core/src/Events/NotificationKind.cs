/*
 * Enumerates notification event types; event records such as BackupWatchdogWarningEvent and
 * StorageFileMissingEvent return their value by overriding Kind.
 */
namespace BackupManager.Core.Events;

/// <summary>Вид события уведомления: по одному на каждый тип события.</summary>
public enum NotificationKind
{
    BackupStarted,
    BackupSucceeded,
    BackupWarning,
    BackupFailed,
    BackupCancelled,
    BackupMissed,
    BackupWatchdogWarning,
    BackupRecovered,
    RestoreStarted,
    RestoreSucceeded,
    RestoreFailed,
    RestoreCancelled,
    ServiceError,
    ServiceRestored,
    StorageUnavailable,
    StorageRestored,
    /// <summary>
    /// Its events deduplicate per archive file name within the job or service scope.
    /// </summary>
    StorageFileMissing,
}
