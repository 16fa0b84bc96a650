/*
 * Connects the UI to the backup service over a local named pipe and exposes the service's JSON-RPC
 * contract as plain async methods. ConnectAsync runs under a one-slot semaphore: it tears down any
 * previous connection, opens the pipe within the given timeout, rejects on Windows a pipe whose
 * owner is neither SYSTEM nor the Administrators group, and then builds a JsonRpc proxy. Every
 * forwarding method goes through the Service property, so ConnectAsync must succeed first.
 * SetState and StateChanged publish the connection state and a user-facing reason. A dropped
 * connection clears only the proxy through OnDisconnected, and the next ConnectAsync or
 * DisposeAsync releases the stream and RPC objects.
 */
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.Principal;
using BackupManager.Core.Ipc;
using BackupManager.Core.Licensing;
using BackupManager.Core.Model;
using BackupManager.Core.Updates;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;

namespace BackupManager.Infrastructure.Ipc;

/// <summary>
/// Клиент, через который интерфейс общается со службой по именованному каналу (JSON-RPC).
/// </summary>
public sealed class BackupManagerServiceClient : IAsyncDisposable
{
    private readonly ILogger<BackupManagerServiceClient> _logger;
    /// <summary>
    /// One slot means only one ConnectAsync runs at a time, so two windows connecting at once
    /// cannot each build a pipe and overwrite each other's fields.
    /// </summary>
    private readonly SemaphoreSlim _connectionLock = new(1, 1);

    /// <summary>
    /// These three fields are set together by ConnectAsync and cleared together by CloseAsync;
    /// OnDisconnected clears only _proxy, leaving _rpc and _stream for the next CloseAsync.
    /// </summary>
    private NamedPipeClientStream? _stream;
    private JsonRpc? _rpc;
    private IBackupManagerService? _proxy;

    public BackupManagerServiceClient(ILogger<BackupManagerServiceClient> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Changes only through SetState, so it always matches UnavailableReason and the value last
    /// passed to StateChanged.
    /// </summary>
    public ServiceConnectionState State { get; private set; }

    /// <summary>Причина недоступности — для понятного экрана вместо необработанной ошибки.</summary>
    public string? UnavailableReason { get; private set; }

    /// <summary>
    /// Raised synchronously from SetState, either on the ConnectAsync caller's thread while the
    /// connection lock is held, or on whatever thread JsonRpc reports the disconnect.
    /// </summary>
    public event EventHandler<ServiceConnectionState>? StateChanged;

    /// <summary>
    /// Подключается к каналу службы, ожидая не дольше <paramref name="timeout"/>.
    /// </summary>
    public async Task<bool> ConnectAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Cancelling the caller's token here throws before the try, so neither the catch nor the
        // finally runs, and no lock was taken to release.
        await _connectionLock.WaitAsync(cancellationToken);
        try
        {
            // Соединение уже живо — другое окно могло подключиться в промежутке.
            if (_proxy is not null && _rpc is { IsDisposed: false })
                return true;

            // Connecting is announced before the old objects are closed, so listeners see the
            // attempt even when it then fails.
            SetState(ServiceConnectionState.Connecting, null);
            // Releases any stale rpc and stream, for example after OnDisconnected cleared only the
            // proxy and made the check above fail.
            await CloseAsync();

            // "." is the local machine; Identification lets the server learn the client's identity
            // but not act as the client.
            var stream = new NamedPipeClientStream(
                ".",
                "BackupManager.Service",
                PipeDirection.InOut,
                PipeOptions.Asynchronous,
                TokenImpersonationLevel.Identification);
            // Stored before connecting so that CloseAsync in the catch also disposes a stream
            // whose connect failed or timed out.
            _stream = stream;

            // The linked source fires on whichever comes first, caller cancellation or the
            // timeout. With a 5-second timeout and a service that never accepts, the connect below
            // throws OperationCanceledException after about 5 seconds, which the catch turns into
            // Unavailable.
            using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutSource.CancelAfter(timeout);

            await stream.ConnectAsync(timeoutSource.Token);

            // The owner check runs only on Windows; on other systems the connection proceeds
            // without it.
            if (OperatingSystem.IsWindows())
            {
                var owner = ForeignPipeOwner(stream);
                // A non-null owner means rejection. The stream is closed before any RPC object
                // exists. The SID or placeholder text goes only to the log, while the user sees a
                // fixed message.
                if (owner is not null)
                {
                    // Клиент проверяет, что канал создан службой, а не подставлен другим процессом.
                    await CloseAsync();
                    SetState(ServiceConnectionState.Unavailable,
                        "Канал службы создан не службой DralaRex Backupper. Подключение отменено: сообщите администратору.");
                    _logger.LogError(
                        "Канал {Pipe} создан не службой: владелец {Owner}, ожидался SYSTEM или Администраторы — подключение отменено",
                        "BackupManager.Service", owner);
                    return false;
                }
            }

            // One stream serves both reading and writing, with header-framed messages serialized
            // by System.Text.Json; the service end has to use the same framing and formatter.
            var handler = new HeaderDelimitedMessageHandler(stream, stream, new SystemTextJsonFormatter());
            _rpc = new JsonRpc(handler);
            // Calls on the proxy become JSON-RPC requests over the pipe; it is stored only after
            // the owner check has passed.
            _proxy = _rpc.Attach<IBackupManagerService>();
            _rpc.StartListening();
            // CloseAsync removes this subscription before disposing, so the handler sees only
            // drops it did not cause itself.
            _rpc.Disconnected += OnDisconnected;

            SetState(ServiceConnectionState.Connected, null);
            _logger.LogInformation("Установлено соединение со службой резервного копирования");
            return true;
        }
        catch (Exception exception) when (exception is TimeoutException
            or OperationCanceledException or IOException or UnauthorizedAccessException)
        {
            await CloseAsync();
            SetState(ServiceConnectionState.Unavailable,
                "Служба резервного копирования недоступна. Проверьте, запущена ли служба «BackupManager».");
            _logger.LogWarning("Не удалось подключиться к службе: {Message}", exception.Message);
            return false;
        }
        finally
        {
            // Runs on every exit after the wait succeeded, including the early true return and the
            // owner-rejection return.
            _connectionLock.Release();
        }
    }

    /// <summary>
    /// Reads the pipe's security descriptor. Returns null when the owner is LocalSystem or
    /// BuiltinAdministrators; otherwise returns the owner's SID string, or a placeholder when the
    /// owner could not be read as a SecurityIdentifier.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string? ForeignPipeOwner(NamedPipeClientStream stream)
    {
        var owner = stream.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;

        // Допустимый владелец канала — SYSTEM либо группа «Администраторы».
        if (owner is not null && (owner.IsWellKnown(WellKnownSidType.LocalSystemSid)
            || owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)))
            return null;

        // An unreadable owner still yields non-null text, so the caller rejects the pipe rather
        // than accepting it.
        return owner?.Value ?? "(не определён)";
    }

    /// <summary>
    /// The wrappers below are expression-bodied and not async, so this exception is thrown directly
    /// by the wrapper call, not stored in a returned Task.
    /// </summary>
    private IBackupManagerService Service => _proxy
        ?? throw new InvalidOperationException("Нет соединения со службой резервного копирования. Сначала вызовите ConnectAsync.");

    /// <summary>
    /// Each wrapper passes its arguments to the proxy unchanged, with no validation, retry or
    /// reconnect; after a disconnect, every call throws from Service until ConnectAsync succeeds
    /// again.
    /// </summary>
    public Task<ServiceStatus> GetStatusAsync(CancellationToken cancellationToken) => Service.GetStatusAsync(cancellationToken);

    public Task<IReadOnlyList<string>> GetCapacityHostsAsync(CancellationToken cancellationToken) => Service.GetCapacityHostsAsync(cancellationToken);
    public Task ReportObservedCapacityAsync(string host, long totalBytes, long freeBytes, CancellationToken cancellationToken) => Service.ReportObservedCapacityAsync(host, totalBytes, freeBytes, cancellationToken);

    public Task<UpdateInfo> GetUpdateAsync(CancellationToken cancellationToken) => Service.GetUpdateAsync(cancellationToken);
    public Task<UpdateInfo> CheckForUpdateAsync(CancellationToken cancellationToken) => Service.CheckForUpdateAsync(cancellationToken);
    public Task<UpdateInfo> InstallUpdateAsync(CancellationToken cancellationToken) => Service.InstallUpdateAsync(cancellationToken);

    public Task<IReadOnlyList<JobSummary>> GetJobsAsync(CancellationToken cancellationToken) => Service.GetJobsAsync(cancellationToken);
    public Task<BackupJob?> GetJobAsync(Guid jobId, CancellationToken cancellationToken) => Service.GetJobAsync(jobId, cancellationToken);
    public Task SaveJobAsync(BackupJob job, CancellationToken cancellationToken) => Service.SaveJobAsync(job, cancellationToken);
    public Task DeleteJobAsync(Guid jobId, CancellationToken cancellationToken) => Service.DeleteJobAsync(jobId, cancellationToken);
    public Task<BackupJob> PrepareJobCopyAsync(Guid jobId, CancellationToken cancellationToken) => Service.PrepareJobCopyAsync(jobId, cancellationToken);
    public Task<RunStartedResult> RunJobAsync(Guid jobId, CancellationToken cancellationToken) => Service.RunJobAsync(jobId, cancellationToken);
    public Task<bool> CancelAsync(Guid operationId, CancellationToken cancellationToken) => Service.CancelAsync(operationId, cancellationToken);
    public Task<IReadOnlyList<ActiveOperationInfo>> GetActiveOperationsAsync(CancellationToken cancellationToken) => Service.GetActiveOperationsAsync(cancellationToken);
    /// <summary>
    /// maxLines, and the limit parameters below, reach the service as given; the client applies no
    /// bounds.
    /// </summary>
    public Task<IReadOnlyList<string>> GetRunLogAsync(Guid runId, int maxLines, CancellationToken cancellationToken) => Service.GetRunLogAsync(runId, maxLines, cancellationToken);

    public Task<IReadOnlyList<BackupRunRecord>> GetBackupHistoryAsync(Guid? jobId, int limit, CancellationToken cancellationToken) => Service.GetBackupHistoryAsync(jobId, limit, cancellationToken);
    public Task<IReadOnlyList<RestoreRecord>> GetRestoreHistoryAsync(int limit, CancellationToken cancellationToken) => Service.GetRestoreHistoryAsync(limit, cancellationToken);

    public Task<IReadOnlyList<RemoteBackupSummary>> ListRemoteBackupsAsync(Guid? jobId, int storageIndex, CancellationToken cancellationToken) => Service.ListRemoteBackupsAsync(jobId, storageIndex, cancellationToken);
    public Task<RunStartedResult> StartRestoreAsync(RestoreCommand command, CancellationToken cancellationToken) => Service.StartRestoreAsync(command, cancellationToken);
    /// <summary>
    /// The hash, verification mode and storage index are forwarded as given; the client computes
    /// nothing itself.
    /// </summary>
    public Task<StorageCheckResult> VerifyBackupAsync(Guid jobId, string remoteArchivePath, string expectedSha256, bool fullVerification, int storageIndex, CancellationToken cancellationToken) => Service.VerifyBackupAsync(jobId, remoteArchivePath, expectedSha256, fullVerification, storageIndex, cancellationToken);
    public Task<StorageCheckResult> TestStorageAsync(Guid jobId, CancellationToken cancellationToken) => Service.TestStorageAsync(jobId, cancellationToken);
    public Task<StorageCertificateInfo> GetStorageCertificateAsync(Guid jobId, CancellationToken cancellationToken) => Service.GetStorageCertificateAsync(jobId, cancellationToken);
    public Task<StorageCertificateInfo> ProbeStorageCertificateAsync(StorageTarget storage, CancellationToken cancellationToken) => Service.ProbeStorageCertificateAsync(storage, cancellationToken);
    public Task<IReadOnlyList<BackupManager.Core.Abstractions.OneCBaseInfo>> ListOneCBasesAsync(CancellationToken cancellationToken) => Service.ListOneCBasesAsync(cancellationToken);
    public Task<IReadOnlyList<BackupManager.Core.Abstractions.DatabaseInfo>> ListDatabasesAsync(BackupManager.Core.Model.DatabaseSource source, CancellationToken cancellationToken) => Service.ListDatabasesAsync(source, cancellationToken);
    public Task<StorageCheckResult> TestStorageTargetAsync(StorageTarget storage, CancellationToken cancellationToken) => Service.TestStorageTargetAsync(storage, cancellationToken);
    public Task<StorageFolderListing> ListStorageFoldersAsync(StorageTarget storage, string? path, CancellationToken cancellationToken) => Service.ListStorageFoldersAsync(storage, path, cancellationToken);
    public Task<StorageFolderListing> CreateStorageFolderAsync(StorageTarget storage, string parentPath, string name, CancellationToken cancellationToken) => Service.CreateStorageFolderAsync(storage, parentPath, name, cancellationToken);

    /// <summary>
    /// Credentials travel as plain strings inside the RPC call; this class keeps no session state
    /// of its own, and EndAdminSessionAsync also only forwards.
    /// </summary>
    public Task<bool> VerifyAdminPasswordAsync(string login, string password, CancellationToken cancellationToken) => Service.VerifyAdminPasswordAsync(login, password, cancellationToken);
    public Task<AccessInfo> GetAccessAsync(CancellationToken cancellationToken) => Service.GetAccessAsync(cancellationToken);
    public Task EndAdminSessionAsync(CancellationToken cancellationToken) => Service.EndAdminSessionAsync(cancellationToken);

    public Task<bool> ChangeAdminPasswordAsync(string login, string currentPassword, string newPassword, CancellationToken cancellationToken) => Service.ChangeAdminPasswordAsync(login, currentPassword, newPassword, cancellationToken);

    public Task<PasswordResetResult> ResetAdminPasswordAsync(PasswordResetRequest request, CancellationToken cancellationToken) => Service.ResetAdminPasswordAsync(request, cancellationToken);
    public Task<string> TakeRecoveryCodeAsync(CancellationToken cancellationToken) => Service.TakeRecoveryCodeAsync(cancellationToken);
    public Task<string> RenewRecoveryCodeAsync(CancellationToken cancellationToken) => Service.RenewRecoveryCodeAsync(cancellationToken);

    public Task<AppSettings> GetSettingsAsync(CancellationToken cancellationToken) => Service.GetSettingsAsync(cancellationToken);
    public Task SaveSettingsAsync(AppSettings settings, CancellationToken cancellationToken) => Service.SaveSettingsAsync(settings, cancellationToken);
    /// <summary>
    /// A null secretValue is forwarded as null.
    /// </summary>
    public Task SetSecretAsync(string secretId, string? secretValue, CancellationToken cancellationToken) => Service.SetSecretAsync(secretId, secretValue, cancellationToken);
    public Task SetSchedulerPausedAsync(bool paused, CancellationToken cancellationToken) => Service.SetSchedulerPausedAsync(paused, cancellationToken);
    public Task<IReadOnlyList<string>> GetRecentLogAsync(int lines, CancellationToken cancellationToken) => Service.GetRecentLogAsync(lines, cancellationToken);
    public Task<LogUsageInfo> GetLogUsageAsync(CancellationToken cancellationToken) => Service.GetLogUsageAsync(cancellationToken);
    public Task<LogCleanupInfo> ClearLogsAsync(CancellationToken cancellationToken) => Service.ClearLogsAsync(cancellationToken);

    public Task<LicenseInfo> GetLicenseAsync(CancellationToken cancellationToken) => Service.GetLicenseAsync(cancellationToken);
    public Task<LicenseKeyResult> SetLicenseKeyAsync(string? key, CancellationToken cancellationToken) => Service.SetLicenseKeyAsync(key, cancellationToken);
    public Task<LicenseKeyResult> CheckLicenseOnlineAsync(bool includeTrial, CancellationToken cancellationToken) => Service.CheckLicenseOnlineAsync(includeTrial, cancellationToken);

    /// <summary>
    /// Job export and import exchange the file content as one string; this client neither reads nor
    /// writes files.
    /// </summary>
    public Task<string> ExportJobsAsync(IReadOnlyList<Guid> jobIds, bool includePasswords, CancellationToken cancellationToken) => Service.ExportJobsAsync(jobIds, includePasswords, cancellationToken);
    public Task<IReadOnlyList<JobImportPlanItem>> PreviewJobImportAsync(string fileContent, CancellationToken cancellationToken) => Service.PreviewJobImportAsync(fileContent, cancellationToken);

    public Task<int> ImportJobsAsync(string fileContent, CancellationToken cancellationToken) => Service.ImportJobsAsync(fileContent, cancellationToken);

    /// <summary>
    /// Runs on JsonRpc's thread without taking _connectionLock. Clearing the proxy makes later
    /// calls throw from Service, while _rpc and _stream stay alive until CloseAsync.
    /// </summary>
    private void OnDisconnected(object? sender, JsonRpcDisconnectedEventArgs e)
    {
        _proxy = null;
        SetState(ServiceConnectionState.Unavailable, "Связь со службой резервного копирования потеряна.");
        _logger.LogWarning("Соединение со службой разорвано: {Reason}", e.Description);
    }

    /// <summary>
    /// State and reason are assigned before the event fires, so handlers that read State or
    /// UnavailableReason see the new values; the reason is null for Connecting and Connected.
    /// </summary>
    private void SetState(ServiceConnectionState state, string? reason)
    {
        State = state;
        UnavailableReason = reason;
        StateChanged?.Invoke(this, state);
    }

    /// <summary>
    /// Unsubscribing before Dispose keeps OnDisconnected from running and replacing the state the
    /// caller is about to set with "connection lost". Each part is null-checked, so repeated calls
    /// are harmless.
    /// </summary>
    private async Task CloseAsync()
    {
        if (_rpc is not null)
        {
            _rpc.Disconnected -= OnDisconnected;
            _rpc.Dispose();
            _rpc = null;
        }

        if (_stream is not null)
        {
            await _stream.DisposeAsync();
            _stream = null;
        }

        _proxy = null;
    }

    /// <summary>
    /// Sets no state and raises no StateChanged. Because the semaphore is disposed afterwards, a
    /// later ConnectAsync throws ObjectDisposedException instead of reconnecting.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await CloseAsync();
        _connectionLock.Dispose();
    }
}
