/*
 * Stands between a client connection and the backup service, forwarding every
 * IBackupManagerService call to the wrapped service while deciding which calls may pass. Read-only
 * queries go straight through. Commands that change data, reach external storage or databases, or
 * touch licences and updates first call RequireAdministrator, which throws a LocalRpcException
 * unless the shared AdminSession reports an administrator. Password login, reset and change run
 * through one AdminPasswordThrottle and unlock the session on success. Saving jobs and listing
 * databases are further checked against the licence.
 */
using Microsoft.Extensions.Logging;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Ipc;
using BackupManager.Core.Licensing;
using BackupManager.Core.Model;
using BackupManager.Core.Security;
using BackupManager.Core.Updates;
using StreamJsonRpc;

namespace BackupManager.Infrastructure.Ipc;

/// <summary>
/// «Сессия» одного подключения к окну (англ. session — на стороне службы): всё, что изменяет данные, пропускается
/// только от администратора. Кто администратор — определяет не само окно (присланному им признаку не верим), а
/// служба: администратор Windows сразу, остальные — после пароля администратора программы. Перебор паролей
/// сдерживает <see cref="AdminPasswordThrottle"/>; без прав администратора команда отклоняется.
/// </summary>
public sealed class ServiceSession(
    IBackupManagerService service, AdminSession session, AdminPasswordThrottle throttle, ILogger<ServiceSession> logger)
    : IBackupManagerService
{
    private readonly IBackupManagerService _service = service;
    /// <summary>
    /// The admin state every guard reads: password methods call Unlock on success,
    /// EndAdminSessionAsync calls End, and StartRestoreAsync and GetAccessAsync read Current.
    /// </summary>
    private readonly AdminSession _session = session;
    /// <summary>
    /// One throttle instance is shared by login, reset and password change, so failures in any of
    /// them count together.
    /// </summary>
    private readonly AdminPasswordThrottle _throttle = throttle;
    private readonly ILogger<ServiceSession> _logger = logger;

    /// <summary>Состояние читать можно — клиенту нужно показывать, что в очереди.</summary>
    public Task<ServiceStatus> GetStatusAsync(CancellationToken cancellationToken)
        => _service.GetStatusAsync(cancellationToken);

    // --- Адреса для измерения места — читать и сообщать можно без входа ---

    public Task<IReadOnlyList<string>> GetCapacityHostsAsync(CancellationToken cancellationToken)
        => _service.GetCapacityHostsAsync(cancellationToken);

    public Task ReportObservedCapacityAsync(string host, long totalBytes, long freeBytes, CancellationToken cancellationToken)
        => _service.ReportObservedCapacityAsync(host, totalBytes, freeBytes, cancellationToken);

    public Task<IReadOnlyList<JobSummary>> GetJobsAsync(CancellationToken cancellationToken)
        => _service.GetJobsAsync(cancellationToken);

    public Task<BackupJob?> GetJobAsync(Guid jobId, CancellationToken cancellationToken)
        => _service.GetJobAsync(jobId, cancellationToken);

    public async Task<RunStartedResult> RunJobAsync(Guid jobId, CancellationToken cancellationToken)
    {
        // Listing jobs is open to everyone, but starting one is gated; the check throws before the
        // service is reached.
        RequireAdministrator(nameof(RunJobAsync));
        return await _service.RunJobAsync(jobId, cancellationToken);
    }

    public Task<IReadOnlyList<ActiveOperationInfo>> GetActiveOperationsAsync(CancellationToken cancellationToken)
        => _service.GetActiveOperationsAsync(cancellationToken);

    // --- История — читать можно и без входа (таблица «Резервные копии») ---

    public Task<IReadOnlyList<BackupRunRecord>> GetBackupHistoryAsync(Guid? jobId, int limit, CancellationToken cancellationToken)
        => _service.GetBackupHistoryAsync(jobId, limit, cancellationToken);

    public Task<IReadOnlyList<RestoreRecord>> GetRestoreHistoryAsync(int limit, CancellationToken cancellationToken)
        => _service.GetRestoreHistoryAsync(limit, cancellationToken);

    public Task<IReadOnlyList<string>> GetRunLogAsync(Guid runId, int maxLines, CancellationToken cancellationToken)
        => _service.GetRunLogAsync(runId, maxLines, cancellationToken);

    public Task<IReadOnlyList<RemoteBackupSummary>> ListRemoteBackupsAsync(Guid? jobId, int storageIndex, CancellationToken cancellationToken)
        => _service.ListRemoteBackupsAsync(jobId, storageIndex, cancellationToken);

    public async Task<StorageCheckResult> VerifyBackupAsync(
        Guid jobId, string remoteArchivePath, string expectedSha256, bool fullVerification, int storageIndex,
        CancellationToken cancellationToken)
        => await _service.VerifyBackupAsync(jobId, remoteArchivePath, expectedSha256, fullVerification, storageIndex, cancellationToken);

    public Task<StorageCheckResult> TestStorageAsync(Guid jobId, CancellationToken cancellationToken)
        => _service.TestStorageAsync(jobId, cancellationToken);

    public Task<StorageCertificateInfo> GetStorageCertificateAsync(Guid jobId, CancellationToken cancellationToken)
        => _service.GetStorageCertificateAsync(jobId, cancellationToken);

    /// <summary>
    /// Пароль администратора НЕ уходит в окно: настройки отдаются с вычищенной частью администрирования
    /// (<see cref="AdminPassword.Redact"/>).
    /// </summary>
    public async Task<AppSettings> GetSettingsAsync(CancellationToken cancellationToken)
    {
        var settings = await _service.GetSettingsAsync(cancellationToken);
        // The with-expression builds a copy of the record with only Administration replaced, so
        // the rest of the settings reach the window unchanged.
        return settings with { Administration = AdminPassword.Redact(settings.Administration) };
    }

    // --- Журналы, лицензия и обновления — читать можно без входа ---

    public Task<IReadOnlyList<string>> GetRecentLogAsync(int lines, CancellationToken cancellationToken)
        => _service.GetRecentLogAsync(lines, cancellationToken);

    public Task<LogUsageInfo> GetLogUsageAsync(CancellationToken cancellationToken)
        => _service.GetLogUsageAsync(cancellationToken);

    public Task<LicenseInfo> GetLicenseAsync(CancellationToken cancellationToken)
        => _service.GetLicenseAsync(cancellationToken);

    /// <summary>
    /// Обычная проверка (<c>CheckLicenseOnlineAsync(false)</c>) — для ЛЮБОГО подключения.
    /// С пробным ключом (<c>true</c>) — только администратором.
    /// </summary>
    public Task<LicenseKeyResult> CheckLicenseOnlineAsync(bool includeTrial, CancellationToken cancellationToken)
    {
        // With includeTrial false the guard is skipped entirely, so any connection can run the
        // ordinary online check.
        if (includeTrial) RequireAdministrator("CheckLicenseOnlineAsync (пробный ключ)");
        return _service.CheckLicenseOnlineAsync(includeTrial, cancellationToken);
    }

    public Task<UpdateInfo> GetUpdateAsync(CancellationToken cancellationToken)
        => _service.GetUpdateAsync(cancellationToken);

    /// <summary>
    /// Вход администратором программы по паролю. Перебор паролей сдерживает <see cref="AdminPasswordThrottle"/>.
    /// </summary>
    public async Task<bool> VerifyAdminPasswordAsync(string login, string password, CancellationToken cancellationToken)
    {
        // The throttle decides whether the service is asked at all and returns its verdict. The
        // session is unlocked only on true. From the third consecutive failure on, each wrong
        // password also logs a warning with the failure count and DelayAfter for that count. For
        // example, Failures = 3 logs 3 and DelayAfter(3) in seconds.
        var accepted = await _throttle.CheckAsync(
            () => _service.VerifyAdminPasswordAsync(login, password, cancellationToken), cancellationToken);
        // Верно — вошли; раз за разом неверно — похоже на подбор, предупреждаем в журнале.
        if (accepted) _session.Unlock();
        else if (_throttle.Failures >= 3)
            _logger.LogWarning("Неверный пароль администратора {Failures} раз подряд — похоже на подбор; следующая попытка будет принята через {Delay} с",
                _throttle.Failures, AdminPasswordThrottle.DelayAfter(_throttle.Failures).TotalSeconds);
        // The caller gets the throttle's result as is, with no hint whether the password was wrong
        // or the attempt was held back.
        return accepted;
    }

    // Доверять полномочиям из запроса — значит отдать их всем подключившимся к пайпу;
    // признак «от администратора Windows» ставит служба по своему сеансу.
    private async Task<PasswordResetRequest> PrepareResetAsync(PasswordResetRequest request, CancellationToken cancellationToken)
    {
        // The access source comes from this session's own state, not from anything in the request.
        var access = await GetAccessAsync(cancellationToken);
        // Any ByWindowsAdministrator value sent by the client is overwritten. It is true only when
        // the session's current access came from Windows administrator rights.
        return request with { ByWindowsAdministrator = access.Source == AccessSource.WindowsAdministrator };
    }

    /// <summary>
    /// Сброс пароля администратора программы; попытки сдерживаются как у входа.
    /// </summary>
    public async Task<PasswordResetResult> ResetAdminPasswordAsync(PasswordResetRequest request, CancellationToken cancellationToken)
    {
        // From here on only the rewritten request is used; the original one is never passed to the
        // service.
        var trusted = await PrepareResetAsync(request, cancellationToken);
        PasswordResetResult? result = null;
        // The lambda stores the full reset result as a side effect and hands the throttle only
        // Succeeded, so a failed reset counts as a failed attempt like a wrong login.
        await _throttle.CheckAsync(async () => (result = await _service.ResetAdminPasswordAsync(trusted, cancellationToken)).Succeeded, cancellationToken);
        // The property pattern is false both for a null result and for a failed reset, so the
        // session is unlocked only on a real success.
        if (result is { Succeeded: true }) _session.Unlock();
        // A null result means the throttle never invoked the lambda. The caller then gets a
        // failure telling them to wait rather than a null.
        return result ?? new PasswordResetResult(false, "Слишком много неудачных попыток — подождите и повторите.", null);
    }

    /// <summary>
    /// Код восстановления — только администратору.
    /// </summary>
    public Task<string> TakeRecoveryCodeAsync(CancellationToken cancellationToken)
    {
        // Handing out the recovery code is gated like any other change, since the code is itself a
        // way to regain admin access.
        RequireAdministrator(nameof(TakeRecoveryCodeAsync));
        return _service.TakeRecoveryCodeAsync(cancellationToken);
    }

    /// <summary>
    /// Новый код восстановления — только администратором.
    /// </summary>
    public Task<string> RenewRecoveryCodeAsync(CancellationToken cancellationToken)
    {
        RequireAdministrator(nameof(RenewRecoveryCodeAsync));
        return _service.RenewRecoveryCodeAsync(cancellationToken);
    }

    /// <summary>Смена своего пароля. Подбор сдерживается как у входа.</summary>
    public async Task<bool> ChangeAdminPasswordAsync(string login, string currentPassword, string newPassword, CancellationToken cancellationToken)
    {
        // Changing the password counts against the same throttle as login, so guessing the current
        // password here is held back too.
        var ok = await _throttle.CheckAsync(
            () => _service.ChangeAdminPasswordAsync(login, currentPassword, newPassword, cancellationToken), cancellationToken);
        // Пароль сменён — сеанс администратора открыт.
        if (ok) _session.Unlock();
        return ok;
    }

    // --- Кто администратор, из чьего сеанса пришло, вошли паролем или как администратор Windows, — решает служба ---

    public Task<AccessInfo> GetAccessAsync(CancellationToken cancellationToken)
        => Task.FromResult(_session.Current);

    /// <summary>Конец сеанса администратора программы.</summary>
    public Task EndAdminSessionAsync(CancellationToken cancellationToken)
    {
        // Counterpart to the Unlock calls in the password methods; it completes synchronously and
        // needs no rights.
        _session.End();
        return Task.CompletedTask;
    }

    // --- Команды-изменения: только от администратора ---

    public async Task SaveJobAsync(BackupJob job, CancellationToken cancellationToken)
    {
        // The admin check runs first, so callers without rights are refused before any licence or
        // job data is read.
        RequireAdministrator(nameof(SaveJobAsync));
        // The edition check runs before the save, so a job outside the free limits is never
        // stored.
        await RequireEditionAllowsAsync(job, cancellationToken);
        await _service.SaveJobAsync(job, cancellationToken);
    }

    public async Task DeleteJobAsync(Guid jobId, CancellationToken cancellationToken)
    {
        RequireAdministrator(nameof(DeleteJobAsync));
        await _service.DeleteJobAsync(jobId, cancellationToken);
    }

    public async Task<BackupJob> PrepareJobCopyAsync(Guid jobId, CancellationToken cancellationToken)
    {
        RequireAdministrator(nameof(PrepareJobCopyAsync));
        return await _service.PrepareJobCopyAsync(jobId, cancellationToken);
    }

    public async Task<string> ExportJobsAsync(IReadOnlyList<Guid> jobIds, bool includePasswords, CancellationToken cancellationToken)
    {
        // Export may include stored passwords when includePasswords is true, which is one reason
        // it is gated.
        RequireAdministrator(nameof(ExportJobsAsync));
        return await _service.ExportJobsAsync(jobIds, includePasswords, cancellationToken);
    }

    // Просмотр без записи, но показывает содержимое импортируемого файла — тоже только администратору.
    public Task<IReadOnlyList<JobImportPlanItem>> PreviewJobImportAsync(string fileContent, CancellationToken cancellationToken)
    {
        RequireAdministrator(nameof(PreviewJobImportAsync));
        return _service.PreviewJobImportAsync(fileContent, cancellationToken);
    }

    public Task<int> ImportJobsAsync(string fileContent, CancellationToken cancellationToken)
    {
        RequireAdministrator(nameof(ImportJobsAsync));
        return _service.ImportJobsAsync(fileContent, cancellationToken);
    }

    public Task<bool> CancelAsync(Guid operationId, CancellationToken cancellationToken)
    {
        RequireAdministrator(nameof(CancelAsync));
        return _service.CancelAsync(operationId, cancellationToken);
    }

    public Task<RunStartedResult> StartRestoreAsync(RestoreCommand command, CancellationToken cancellationToken)
    {
        RequireAdministrator(nameof(StartRestoreAsync));
        // Администратор ПРОГРАММЫ по паролю — ещё не администратор этого компьютера: в системные папки не восстанавливает.
        if (_session.Current.Source != AccessSource.WindowsAdministrator)
        {
            // Reached only for password-based administrators; Windows administrators skip this
            // check entirely. A null result means the destination is acceptable, otherwise the
            // returned text is both logged and shown to the user.
            var problem = SystemFolders.RestoreProblem(command.DestinationPath);
            if (problem is not null)
            {
                _logger.LogWarning("Восстановление в «{Destination}» отклонено: {Problem}, а вход — паролем программы",
                    command.DestinationPath, problem);
                // Thrown without an ErrorCode, unlike the admin and edition refusals, which set
                // -32010 and -32011.
                throw new LocalRpcException(
                    $"Восстановить в «{command.DestinationPath}» может только администратор Windows: {problem}. " +
                    "Выберите другую папку или запустите окно от имени администратора Windows.");
            }
        }
        // Reached only after the admin check and, for password logins, the system-folder check.
        return _service.StartRestoreAsync(command, cancellationToken);
    }

    public Task<StorageCertificateInfo> ProbeStorageCertificateAsync(StorageTarget storage, CancellationToken cancellationToken)
    {
        RequireAdministrator(nameof(ProbeStorageCertificateAsync));
        return _service.ProbeStorageCertificateAsync(storage, cancellationToken);
    }

    // --- Обращения к базам и хранилищам, введённым в окне, — только от администратора ---

    public async Task<IReadOnlyList<DatabaseInfo>> ListDatabasesAsync(DatabaseSource source, CancellationToken cancellationToken)
    {
        // Order matters: rights first, then the licence, so the licence is read only for
        // administrators.
        RequireAdministrator(nameof(ListDatabasesAsync));
        // Список баз — возможность полной версии.
        await RequireFullVersionAsync(nameof(ListDatabasesAsync), "Копии баз данных", cancellationToken);
        return await _service.ListDatabasesAsync(source, cancellationToken);
    }

    public async Task<IReadOnlyList<OneCBaseInfo>> ListOneCBasesAsync(CancellationToken cancellationToken)
    {
        RequireAdministrator(nameof(ListOneCBasesAsync));
        await RequireFullVersionAsync(nameof(ListOneCBasesAsync), "Копии 1С", cancellationToken);
        return await _service.ListOneCBasesAsync(cancellationToken);
    }

    public Task<StorageCheckResult> TestStorageTargetAsync(StorageTarget storage, CancellationToken cancellationToken)
    {
        RequireAdministrator(nameof(TestStorageTargetAsync));
        return _service.TestStorageTargetAsync(storage, cancellationToken);
    }

    public Task<StorageFolderListing> ListStorageFoldersAsync(StorageTarget storage, string? path, CancellationToken cancellationToken)
    {
        RequireAdministrator(nameof(ListStorageFoldersAsync));
        return _service.ListStorageFoldersAsync(storage, path, cancellationToken);
    }

    public async Task<StorageFolderListing> CreateStorageFolderAsync(StorageTarget storage, string parentPath, string name, CancellationToken cancellationToken)
    {
        RequireAdministrator(nameof(CreateStorageFolderAsync));
        return await _service.CreateStorageFolderAsync(storage, parentPath, name, cancellationToken);
    }

    // Сохранение — только администратору: иначе любой, кто открыл окно без паролей, перенастроил бы служебный журнал или сменил папку хранилища.
    public async Task SaveSettingsAsync(AppSettings settings, CancellationToken cancellationToken)
    {
        RequireAdministrator(nameof(SaveSettingsAsync));
        await _service.SaveSettingsAsync(settings, cancellationToken);
    }

    // Пароли (FTP, S3, SSH, PG, SMB) хранит служба сама — записываются через неё и только администратором.
    public async Task SetSecretAsync(string secretId, string? secretValue, CancellationToken cancellationToken)
    {
        RequireAdministrator(nameof(SetSecretAsync));
        await _service.SetSecretAsync(secretId, secretValue, cancellationToken);
    }

    public async Task SetSchedulerPausedAsync(bool paused, CancellationToken cancellationToken)
    {
        RequireAdministrator(nameof(SetSchedulerPausedAsync));
        await _service.SetSchedulerPausedAsync(paused, cancellationToken);
    }

    public async Task<LogCleanupInfo> ClearLogsAsync(CancellationToken cancellationToken)
    {
        RequireAdministrator(nameof(ClearLogsAsync));
        return await _service.ClearLogsAsync(cancellationToken);
    }

    // Ввод ключа лицензии — только администратором.
    public Task<LicenseKeyResult> SetLicenseKeyAsync(string? key, CancellationToken cancellationToken)
    {
        RequireAdministrator(nameof(SetLicenseKeyAsync));
        return _service.SetLicenseKeyAsync(key, cancellationToken);
    }

    // Проверка и установка обновлений — только администратором.
    public Task<UpdateInfo> CheckForUpdateAsync(CancellationToken cancellationToken)
    {
        // Reading the stored update info (GetUpdateAsync) is open to everyone; only checking and
        // installing are gated.
        RequireAdministrator(nameof(CheckForUpdateAsync));
        return _service.CheckForUpdateAsync(cancellationToken);
    }

    public Task<UpdateInfo> InstallUpdateAsync(CancellationToken cancellationToken)
    {
        RequireAdministrator(nameof(InstallUpdateAsync));
        return _service.InstallUpdateAsync(cancellationToken);
    }

    // --- Бесплатная редакция: задание, выходящее за её рамки, не сохраняется ---

    private async Task RequireEditionAllowsAsync(BackupJob job, CancellationToken cancellationToken)
    {
        // A licence with CanBackup skips every free-edition limit below.
        var license = await _service.GetLicenseAsync(cancellationToken);
        if (license.CanBackup) return;
        // First the job alone is checked; Refuse throws, so the totals check below runs only if
        // the job passes on its own.
        var perJob = FreeEdition.Problem(job);
        if (perJob is not null) Refuse(nameof(SaveJobAsync), license, perJob);
        // The totals check needs every other saved job in full, loaded one by one from the
        // summaries.
        var others = new List<BackupJob>();
        foreach (var summary in await _service.GetJobsAsync(cancellationToken))
        {
            // The job being saved is left out by Id, so editing an existing job replaces its old
            // version in the totals instead of counting it twice.
            if (summary.JobId == job.Id) continue;
            // The pattern skips a null result, for example a job deleted between listing and
            // loading, instead of failing.
            if (await _service.GetJobAsync(summary.JobId, cancellationToken) is { } other) others.Add(other);
        }
        // SaveProblem judges the new job together with all the others; null means the totals fit
        // the free edition.
        var totals = FreeEdition.SaveProblem(job, others);
        if (totals is not null) Refuse(nameof(SaveJobAsync), license, totals);
    }

    // Возможность полной версии: в бесплатной редакции команда отклоняется.
    private async Task RequireFullVersionAsync(string command, string feature, CancellationToken cancellationToken)
    {
        // Same licence gate as RequireEditionAllowsAsync, but with no per-job limits: without
        // CanBackup the command is refused outright.
        var license = await _service.GetLicenseAsync(cancellationToken);
        if (license.CanBackup) return;
        Refuse(command, license,
            $"{feature} — в полной версии. Сейчас работает бесплатная редакция: ключ с сайта DralaRex (сейчас — бесплатный ранний доступ), ключ в «Настройки → Лицензия» или подключение к центру отчётов открывают всё.");
    }

    /// <summary>
    /// Logs the licence headline with the reason, then throws. Callers can rely on it never
    /// returning.
    /// </summary>
    private void Refuse(string command, LicenseInfo license, string reason)
    {
        _logger.LogWarning("Команда «{Command}» из окна отклонена бесплатной редакцией ({Headline}): {Reason}",
            command, license.Headline, reason);
        // Code -32011 marks a refusal by the edition, while -32010 in RequireAdministrator marks
        // missing rights, so the two reach the client as distinct error codes.
        throw new LocalRpcException(reason) { ErrorCode = -32011 };
    }

    private void RequireAdministrator(string command)
    {
        // Each successful check calls Touch on the session before returning; a failed check logs
        // the command name and throws.
        if (_session.IsAdministrator) { _session.Touch(); return; }
        _logger.LogWarning("Команда «{Command}» из окна отклонена: нужны права администратора", command);
        throw new LocalRpcException("Это действие доступно только администратору: введите пароль администратора программы или запустите окно от имени администратора Windows.")
        {
            ErrorCode = -32010
        };
    }
}
