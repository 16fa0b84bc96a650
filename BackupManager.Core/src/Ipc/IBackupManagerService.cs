/*
 * Declares every command the service answers for the window over the named pipe. The commands
 * cover status, job editing and transfer, runs, history and restore, storage probing,
 * administrator access, settings, logs, licensing and updates. Every method is asynchronous and
 * takes a cancellation token. Starting a run or a restore returns a RunStartedResult at once while
 * the work continues in the background. The window can then read progress with
 * GetActiveOperationsAsync and GetRunLogAsync, and stop the work with CancelAsync using the
 * operation id. A job import is previewed from file text first and then loaded from the same text.
 */
using BackupManager.Core.Abstractions;
using BackupManager.Core.Licensing;
using BackupManager.Core.Model;
using BackupManager.Core.Updates;

namespace BackupManager.Core.Ipc;

/// <summary>
/// Команды службы для окна по именованному каналу «BackupManager.Service» (JSON-RPC).
/// Имена методов — имена вызовов канала.
/// </summary>
public interface IBackupManagerService
{
    Task<ServiceStatus> GetStatusAsync(CancellationToken cancellationToken);

    /// <summary>Адреса хранилищ, объём которых окно измеряет из сеанса пользователя.</summary>
    Task<IReadOnlyList<string>> GetCapacityHostsAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Sends back the total and free bytes that the window measured for one host from
    /// GetCapacityHostsAsync.
    /// </summary>
    Task ReportObservedCapacityAsync(string host, long totalBytes, long freeBytes, CancellationToken cancellationToken);

    Task<IReadOnlyList<JobSummary>> GetJobsAsync(CancellationToken cancellationToken);
    /// <summary>Задание или null, если его уже нет.</summary>
    Task<BackupJob?> GetJobAsync(Guid jobId, CancellationToken cancellationToken);
    /// <summary>
    /// Stores a job record; a job from PrepareJobCopyAsync is kept only once it passes through
    /// here.
    /// </summary>
    Task SaveJobAsync(BackupJob job, CancellationToken cancellationToken);
    Task DeleteJobAsync(Guid jobId, CancellationToken cancellationToken);
    /// <summary>Копия задания под новым именем и номером; не сохраняется.</summary>
    Task<BackupJob> PrepareJobCopyAsync(Guid jobId, CancellationToken cancellationToken);
    /// <summary>
    /// Turns the chosen jobs into text, and includePasswords decides whether secret values go with
    /// them.
    /// </summary>
    Task<string> ExportJobsAsync(IReadOnlyList<Guid> jobIds, bool includePasswords, CancellationToken cancellationToken);
    /// <summary>
    /// Returns a plan for the given file content; ImportJobsAsync takes the same content and
    /// reports how many jobs it loaded.
    /// </summary>
    Task<IReadOnlyList<JobImportPlanItem>> PreviewJobImportAsync(string fileContent, CancellationToken cancellationToken);
    /// <summary>Число загруженных заданий.</summary>
    Task<int> ImportJobsAsync(string fileContent, CancellationToken cancellationToken);

    /// <summary>Ответ сразу: запущено или почему нет; копия идёт в фоне.</summary>
    Task<RunStartedResult> RunJobAsync(Guid jobId, CancellationToken cancellationToken);
    /// <summary>false — операция уже завершилась.</summary>
    Task<bool> CancelAsync(Guid operationId, CancellationToken cancellationToken);
    /// <summary>
    /// Each entry carries the OperationId that CancelAsync expects.
    /// </summary>
    Task<IReadOnlyList<ActiveOperationInfo>> GetActiveOperationsAsync(CancellationToken cancellationToken);
    /// <summary>
    /// maxLines caps how many log lines come back for one run.
    /// </summary>
    Task<IReadOnlyList<string>> GetRunLogAsync(Guid runId, int maxLines, CancellationToken cancellationToken);

    /// <summary>История копий; jobId = null — всех заданий.</summary>
    Task<IReadOnlyList<BackupRunRecord>> GetBackupHistoryAsync(Guid? jobId, int limit, CancellationToken cancellationToken);
    Task<IReadOnlyList<RestoreRecord>> GetRestoreHistoryAsync(int limit, CancellationToken cancellationToken);

    /// <summary>Копии на хранилище задания: storageIndex 0 — основное; jobId = null — всех заданий.</summary>
    Task<IReadOnlyList<RemoteBackupSummary>> ListRemoteBackupsAsync(Guid? jobId, int storageIndex, CancellationToken cancellationToken);
    /// <summary>
    /// Answers like RunJobAsync; the command names either a job's storage archive or a local
    /// archive file.
    /// </summary>
    Task<RunStartedResult> StartRestoreAsync(RestoreCommand command, CancellationToken cancellationToken);
    /// <summary>
    /// storageIndex uses the same numbering as ListRemoteBackupsAsync, where 0 is the main storage;
    /// fullVerification asks for the deeper check.
    /// </summary>
    Task<StorageCheckResult> VerifyBackupAsync(Guid jobId, string remoteArchivePath, string expectedSha256, bool fullVerification,
        int storageIndex, CancellationToken cancellationToken);

    /// <summary>
    /// Checks a saved job's storage by its id, while TestStorageTargetAsync checks a storage
    /// description passed in whole.
    /// </summary>
    Task<StorageCheckResult> TestStorageAsync(Guid jobId, CancellationToken cancellationToken);
    Task<StorageCheckResult> TestStorageTargetAsync(StorageTarget storage, CancellationToken cancellationToken);
    /// <summary>
    /// As with the storage tests, one method reads a saved job's storage and
    /// ProbeStorageCertificateAsync reads a storage description passed in.
    /// </summary>
    Task<StorageCertificateInfo> GetStorageCertificateAsync(Guid jobId, CancellationToken cancellationToken);
    Task<StorageCertificateInfo> ProbeStorageCertificateAsync(StorageTarget storage, CancellationToken cancellationToken);
    /// <summary>path = null — корень хранилища.</summary>
    Task<StorageFolderListing> ListStorageFoldersAsync(StorageTarget storage, string? path, CancellationToken cancellationToken);
    /// <summary>
    /// Answers with a StorageFolderListing, whose Failure form carries an error text instead of
    /// contents.
    /// </summary>
    Task<StorageFolderListing> CreateStorageFolderAsync(StorageTarget storage, string parentPath, string name, CancellationToken cancellationToken);
    Task<IReadOnlyList<DatabaseInfo>> ListDatabasesAsync(DatabaseSource source, CancellationToken cancellationToken);
    Task<IReadOnlyList<OneCBaseInfo>> ListOneCBasesAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Only checks the login and password; ChangeAdminPasswordAsync and ResetAdminPasswordAsync are
    /// the calls that replace the password.
    /// </summary>
    Task<bool> VerifyAdminPasswordAsync(string login, string password, CancellationToken cancellationToken);
    /// <summary>false — текущий пароль не подошёл.</summary>
    Task<bool> ChangeAdminPasswordAsync(string login, string currentPassword, string newPassword, CancellationToken cancellationToken);
    /// <summary>
    /// The service sets the request's ByWindowsAdministrator flag from the connection and ignores
    /// the value sent by the caller.
    /// </summary>
    Task<PasswordResetResult> ResetAdminPasswordAsync(PasswordResetRequest request, CancellationToken cancellationToken);
    /// <summary>Ожидающий код восстановления — один раз; пустая строка, если его нет.</summary>
    Task<string> TakeRecoveryCodeAsync(CancellationToken cancellationToken);
    /// <summary>Новый код восстановления; прежний перестаёт действовать.</summary>
    Task<string> RenewRecoveryCodeAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Reports whether this session has administrator rights, how they were confirmed and, for a
    /// password login, when they expire.
    /// </summary>
    Task<AccessInfo> GetAccessAsync(CancellationToken cancellationToken);
    Task EndAdminSessionAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Settings reach the window without administration secrets, as AppSettings notes.
    /// </summary>
    Task<AppSettings> GetSettingsAsync(CancellationToken cancellationToken);
    Task SaveSettingsAsync(AppSettings settings, CancellationToken cancellationToken);
    /// <summary>
    /// secretId names a stored secret, such as a job's ArchivePasswordSecretId.
    /// </summary>
    Task SetSecretAsync(string secretId, string? secretValue, CancellationToken cancellationToken);
    Task SetSchedulerPausedAsync(bool paused, CancellationToken cancellationToken);

    Task<IReadOnlyList<string>> GetRecentLogAsync(int lines, CancellationToken cancellationToken);
    /// <summary>
    /// GetLogUsageAsync reports size and retention; ClearLogsAsync reports the files it removed and
    /// the bytes it freed.
    /// </summary>
    Task<LogUsageInfo> GetLogUsageAsync(CancellationToken cancellationToken);
    Task<LogCleanupInfo> ClearLogsAsync(CancellationToken cancellationToken);

    Task<LicenseInfo> GetLicenseAsync(CancellationToken cancellationToken);
    Task<LicenseKeyResult> SetLicenseKeyAsync(string? key, CancellationToken cancellationToken);
    /// <summary>
    /// The result includes the license as it stands after the check, so the window can refresh from
    /// it.
    /// </summary>
    Task<LicenseKeyResult> CheckLicenseOnlineAsync(bool includeTrial, CancellationToken cancellationToken);

    /// <summary>
    /// All three calls return UpdateInfo: the known state, a fresh check, or the state after
    /// starting installation.
    /// </summary>
    Task<UpdateInfo> GetUpdateAsync(CancellationToken cancellationToken);
    Task<UpdateInfo> CheckForUpdateAsync(CancellationToken cancellationToken);
    Task<UpdateInfo> InstallUpdateAsync(CancellationToken cancellationToken);
}
