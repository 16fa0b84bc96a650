/*
 * Provides backup storage on an SFTP server through SSH.NET, using one lazily connected client per
 * provider instance. Every public operation first confines its path to the configured remote root,
 * then calls EnsureConnectedAsync, then runs the blocking client call on the thread pool through
 * RunAsync. Library and socket failures are turned by Classify into StorageException values with a
 * category and a user message. The host-key handler records each fingerprint the server offers,
 * and it either accepts the key by comparing it with the job's allowed fingerprint or, while
 * probing, refuses every key so that only the fingerprint is collected.
 */
using System.Runtime.CompilerServices;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Errors;
using BackupManager.Core.Ipc;
using BackupManager.Core.Model;
using BackupManager.Core.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace BackupManager.Infrastructure.Storage;

/// <summary>
/// Хранилище по SSH/SFTP. Входит по паролю или закрытым ключом, который передан в поле пароля
/// и узнаётся по PEM-оболочке.
///
/// Безопасность: без разрешённого отпечатка ключа сервера хранилище не подключается: несовпавший ключ обрывает
/// соединение до передачи паролей и файлов.
/// </summary>
public sealed class SftpStorageProvider : IStorageProvider
{
    private readonly StorageTarget _target;
    private readonly ILogger<SftpStorageProvider> _logger;
    private readonly string _remoteRoot;
    private readonly SftpClient _client;
    /// <summary>
    /// Stays null until the server offers a key during a connect, and keeps the last offered value
    /// afterwards; Classify and TestConnectionAsync read it.
    /// </summary>
    private string? _offeredFingerprint;
    /// <summary>
    /// Set only by ProbeHostKeyAsync on its own throwaway instance, and it makes OnHostKeyReceived
    /// refuse every key.
    /// </summary>
    private bool _probing;
    private bool _disposed;

    /// <summary>
    /// No network activity happens here; the first operation connects. The password argument
    /// carries either a password or PEM key text, and IsPrivateKey decides which authentication
    /// method is built.
    /// </summary>
    public SftpStorageProvider(StorageTarget target, string password, ILogger<SftpStorageProvider> logger)
    {
        _target = target;
        _logger = logger;
        _remoteRoot = RemotePath.Normalize(target.RemoteRootPath);

        // A key that cannot be parsed throws from ReadPrivateKey at this point, so construction
        // fails with a Configuration error before any connection is attempted.
        var authentication = IsPrivateKey(password)
            ? (AuthenticationMethod)new PrivateKeyAuthenticationMethod(target.Username, ReadPrivateKey(password, target))
            : new PasswordAuthenticationMethod(target.Username, password);
        var connection = new ConnectionInfo(target.Host.Trim(), target.Port, target.Username, authentication)
        {
            Timeout = target.ConnectTimeout
        };
        // ConnectTimeout bounds the connection handshake, and DataTimeout bounds each SFTP request
        // after that.
        _client = new SftpClient(connection) { OperationTimeout = target.DataTimeout };
        // The handler is attached before any connect so that every key exchange runs through the
        // fingerprint check; DisposeAsync detaches it.
        _client.HostKeyReceived += OnHostKeyReceived;
    }

    /// <summary>
    /// Ключи OpenSSH в новом и старом формате и PEM-обёртки RSA/EC/Ed25519.
    /// </summary>
    public static bool IsPrivateKey(string secret) =>
        secret.TrimStart().StartsWith("-----BEGIN", StringComparison.Ordinal)
        && secret.Contains("PRIVATE KEY", StringComparison.Ordinal);

    /// <summary>
    /// No passphrase is supplied, so an encrypted key fails with SshPassPhraseNullOrEmptyException
    /// and gets its own message. Other listed parse failures become a generic Configuration error
    /// whose technical details include the host, the user and the exception, but not the key text.
    /// </summary>
    private static PrivateKeyFile ReadPrivateKey(string pem, StorageTarget target)
    {
        try
        {
            // Trimming and adding a single newline gives the key text exactly one line break after
            // its END line, whatever whitespace surrounded the pasted text.
            return new PrivateKeyFile(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(pem.Trim() + "\n")));
        }
        catch (Exception ex) when (ex is SshException or ArgumentException or FormatException
            or InvalidOperationException or NotSupportedException)
        {
            var encrypted = ex is SshPassPhraseNullOrEmptyException;
            throw new StorageException(ErrorCategory.Configuration, encrypted
                ? "Закрытый ключ SSH защищён паролем: снимите пароль с копии ключа (ssh-keygen -p -f ключ) или входите по паролю."
                : $"Закрытый ключ SSH не прочитан: {ex.Message}. Нужен ключ OpenSSH или PEM без пароля.",
                technicalDetails: $"SFTP {target.Host}:{target.Port}, пользователь {target.Username}: {ex.GetType().Name}: {ex.Message}",
                ex);
        }
    }

    /// <summary>Ключ сервера, показанный при последнем соединении: для проверки отпечатка перед запуском задания.</summary>
    public string? OfferedFingerprint => _offeredFingerprint;

    /// <summary>Отпечаток ключа в формате OpenSSH: <c>SHA256:</c> и base64 без хвостового заполнения.</summary>
    public static string FormatFingerprint(string sha256Base64) => "SHA256:" + sha256Base64.TrimEnd('=');

    /// <summary>
    /// Подключается к серверу только ради его ключа: тот показывается до любой проверки, поэтому становится
    /// известен даже при несовпадении с сохранённым. Отказавшись от рукопожатия сразу после ключа, клиент не
    /// передаёт ни пароля, ни ответа на запрос пользователя, так что рабочие учётные данные не уходят наружу.
    /// </summary>
    public static async Task<StorageCertificateInfo> ProbeHostKeyAsync(StorageTarget target, string password, ILogger logger,
        CancellationToken cancellationToken)
    {
        // Clearing the allowed fingerprint means the Classify mismatch branch applies to every
        // offered key. The logger is reused only when it already has the provider's generic type;
        // otherwise a null logger is used.
        var provider = new SftpStorageProvider(target with { SshHostKeyFingerprint = null },
            password, logger as ILogger<SftpStorageProvider> ?? NullLogger<SftpStorageProvider>.Instance);
        provider._probing = true;
        try
        {
            try
            {
                // With _probing set, the key is refused during key exchange, so this connect is
                // expected to throw after the fingerprint has been recorded; a failure before any
                // key arrives, or a cancellation, propagates unchanged.
                await provider.EnsureConnectedAsync(cancellationToken);
            }
            // Отказ выбран намеренно: пользователь сверяет отпечаток до авторизации.
            catch (BackupManagerException ex) when (provider._offeredFingerprint is not null)
            {
                logger.LogDebug("Ключ сервера SFTP {Host} получен: {Fingerprint} ({Message})",
                    target.Host, provider._offeredFingerprint, ex.UserMessage);
            }
            // Reaching the throw branch needs a connect that ended without raising and without a
            // key being offered.
            return provider._offeredFingerprint is { } fingerprint
                ? new StorageCertificateInfo
                {
                    Thumbprint = fingerprint,
                    Subject = $"ключ SSH сервера {target.Host.Trim()}:{target.Port}",
                    SelfSigned = true
                }
                : throw new StorageException(ErrorCategory.Network,
                    "Сервер SFTP не предъявил ключ. Проверьте адрес и порт.",
                    $"Опрос ключа {target.Host}:{target.Port}: подключение завершилось без ключа сервера.");
        }
        finally
        {
            // The probe instance is always disposed, which disconnects it if needed and detaches
            // the handler.
            await provider.DisposeAsync();
        }
    }

    private void OnHostKeyReceived(object? sender, HostKeyEventArgs e)
    {
        // Recorded before any decision so the value is available to callers and to Classify even
        // when the key is refused.
        _offeredFingerprint = FormatFingerprint(e.FingerPrintSHA256);
        if (_probing)
        {
            e.CanTrust = false;
            return;
        }
        // Exact ordinal match after trimming only the configured value. A null configured
        // fingerprint never equals the formatted string, so a job without an allowed key cannot
        // connect.
        e.CanTrust = string.Equals(_offeredFingerprint, _target.SshHostKeyFingerprint?.Trim(), StringComparison.Ordinal);
        if (!e.CanTrust)
        {
            _logger.LogError("Ключ сервера SFTP {Host}:{Port} не разрешён в задании: {Fingerprint}. Сверьте его с сервером и разрешите в настройках хранилища",
                _target.Host, _target.Port, _offeredFingerprint);
        }
    }

    /// <summary>
    /// Builds a step list in two phases. A connection failure returns a failed result at once,
    /// labelled as the login step for Authentication errors and as the connection step otherwise.
    /// Directory and write failures are labelled as the directory step. Only BackupManagerException
    /// is caught; cancellation escapes to the caller.
    /// </summary>
    public async Task<StorageTestResult> TestConnectionAsync(string remotePath, CancellationToken cancellationToken)
    {
        var steps = new List<StorageTestStep>();
        // Path confinement runs outside the try blocks, so an out-of-root path raises instead of
        // producing a failed result.
        var probePath = RemotePath.EnsureInside(_remoteRoot, remotePath, "проверка соединения");

        try
        {
            await EnsureConnectedAsync(cancellationToken);
            steps.Add(new StorageTestStep("Подключение", true,
                $"{_target.Host}:{_target.Port}, ключ сервера {_offeredFingerprint}"));
            steps.Add(new StorageTestStep("Вход", true, $"пользователь «{_target.Username}»"));
        }
        catch (BackupManagerException ex)
        {
            _logger.LogWarning(ex, "Проверка хранилища {Host}:{Port} не прошла: {Details}", _target.Host, _target.Port, ex.TechnicalDetails);
            steps.Add(new StorageTestStep(ex.Category == ErrorCategory.Authentication ? "Вход" : "Подключение", false, ex.TechnicalDetails));
            return new StorageTestResult { Success = false, Steps = steps, Summary = ex.UserMessage, ErrorCategory = ex.Category };
        }

        try
        {
            await EnsureDirectoryAsync(probePath, cancellationToken);
            steps.Add(new StorageTestStep("Каталог", true, $"доступен «{probePath}»"));

            // The "N" format gives 32 hex digits without dashes, so repeated tests never reuse a
            // marker name.
            var marker = RemotePath.Combine(probePath, $".bm-test-{Guid.NewGuid():N}.tmp");
            // The marker payload is 29 bytes; that length is passed as expectedLength for progress
            // and compared afterwards.
            var content = "BackupManager connection test"u8.ToArray();
            using (var stream = new MemoryStream(content))
            {
                await UploadAsync(stream, marker, content.Length, null, cancellationToken);
            }
            var info = await GetFileInfoAsync(marker, cancellationToken);
            // The marker is deleted before its size is checked, so it is removed on a size
            // mismatch as well. A null info, meaning the file was missing or not a regular file,
            // also fails the comparison.
            await DeleteFileAsync(marker, cancellationToken);
            if (info?.SizeBytes != content.Length)
            {
                steps.Add(new StorageTestStep("Запись", false, $"размер проверочного файла {info?.SizeBytes} вместо {content.Length}"));
                return new StorageTestResult
                {
                    Success = false,
                    Steps = steps,
                    Summary = "Сервер принял файл, но его размер не совпал с отправленным.",
                    ErrorCategory = ErrorCategory.StorageFull
                };
            }
            steps.Add(new StorageTestStep("Запись", true, "проверочный файл загружен, проверен и удалён"));

            return new StorageTestResult
            {
                Success = true,
                Steps = steps,
                Summary = $"Соединение с {_target.Host} успешно, каталог «{probePath}» доступен для записи."
            };
        }
        catch (BackupManagerException ex)
        {
            steps.Add(new StorageTestStep("Каталог", false, ex.TechnicalDetails));
            return new StorageTestResult { Success = false, Steps = steps, Summary = ex.UserMessage, ErrorCategory = ex.Category };
        }
    }

    /// <summary>
    /// Creates every missing ancestor in turn. For "a/b/c", it checks and creates "/a", then
    /// "/a/b", then "/a/b/c". Directories that already exist are left untouched, so repeated calls
    /// are harmless.
    /// </summary>
    public async Task EnsureDirectoryAsync(string remotePath, CancellationToken cancellationToken)
    {
        var target = RemotePath.EnsureInside(_remoteRoot, remotePath, "создание каталога");
        await EnsureConnectedAsync(cancellationToken);

        await RunAsync("создание каталога", target, () =>
        {
            // Starting empty and prefixing each segment with "/" makes every probed path absolute
            // from the server root, whatever form the confined path has.
            var current = string.Empty;
            foreach (var segment in target.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                current += $"/{segment}";
                if (!_client.Exists(current))
                {
                    _client.CreateDirectory(current);
                    _logger.LogInformation("Создан удалённый каталог {Path}", current);
                }
            }
        }, cancellationToken);
    }

    /// <summary>
    /// A missing directory yields an empty list instead of an error. Only regular files are
    /// returned, which excludes subdirectories, links and the "." and ".." entries.
    /// </summary>
    public async Task<IReadOnlyList<RemoteFileInfo>> ListFilesAsync(string remotePath, CancellationToken cancellationToken)
    {
        var target = RemotePath.EnsureInside(_remoteRoot, remotePath, "получение списка файлов");
        await EnsureConnectedAsync(cancellationToken);

        return await RunAsync("получение списка файлов", target, () =>
        {
            if (!_client.Exists(target))
            {
                return (IReadOnlyList<RemoteFileInfo>)[];
            }
            return _client.ListDirectory(target)
                .Where(entry => entry.IsRegularFile)
                .Select(entry => new RemoteFileInfo
                {
                    Name = entry.Name,
                    FullPath = RemotePath.Combine(target, entry.Name),
                    SizeBytes = entry.Length,
                    ModifiedUtc = new DateTimeOffset(DateTime.SpecifyKind(entry.LastWriteTimeUtc, DateTimeKind.Utc))
                })
                .ToList();
        }, cancellationToken);
    }

    /// <summary>
    /// Returns null when the server does not support the statvfs query. The multiplication is done
    /// in long: with 4096-byte blocks and 1000 available blocks, the free value is 4,096,000 bytes.
    /// </summary>
    public async Task<StorageCapacity?> GetCapacityAsync(string remotePath, CancellationToken cancellationToken)
    {
        var target = RemotePath.EnsureInside(_remoteRoot, remotePath, "замер места");
        // Unlike the other operations this one bypasses RunAsync, so exceptions other than the two
        // caught types escape unclassified.
        await EnsureConnectedAsync(cancellationToken);
        try
        {
            var status = await Task.Run(() => _client.GetStatus(target), cancellationToken);
            var block = (long)status.BlockSize;
            return new StorageCapacity((long)status.TotalBlocks * block, (long)status.AvailableBlocks * block, "sftp-statvfs");
        }
        catch (Exception ex) when (ex is SshException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null both for a missing path and for a path that exists but is not a regular file,
    /// such as a directory.
    /// </summary>
    public async Task<RemoteFileInfo?> GetFileInfoAsync(string remotePath, CancellationToken cancellationToken)
    {
        var target = RemotePath.EnsureInside(_remoteRoot, remotePath, "сведения о файле");
        await EnsureConnectedAsync(cancellationToken);

        return await RunAsync("сведения о файле", target, () =>
        {
            if (!_client.Exists(target))
            {
                return null;
            }
            var attributes = _client.GetAttributes(target);
            return attributes.IsRegularFile
                ? new RemoteFileInfo
                {
                    Name = RemotePath.GetFileName(target),
                    FullPath = target,
                    SizeBytes = attributes.Size,
                    ModifiedUtc = new DateTimeOffset(DateTime.SpecifyKind(attributes.LastWriteTimeUtc, DateTimeKind.Utc))
                }
                : null;
        }, cancellationToken);
    }

    /// <summary>
    /// Overwrites any existing file at the target. The total used for progress is expectedLength if
    /// given, else the stream length when seekable, else 0, so progress for a non-seekable source
    /// without a length reports a zero total.
    /// </summary>
    public async Task UploadAsync(Stream source, string remotePath, long? expectedLength, IProgress<TransferProgress>? progress,
        CancellationToken cancellationToken)
    {
        var target = RemotePath.EnsureInside(_remoteRoot, remotePath, "загрузка");
        await EnsureConnectedAsync(cancellationToken);
        var total = expectedLength ?? (source.CanSeek ? source.Length : 0);

        await RunAsync("загрузка", target, () =>
        {
            // Disposing the wrapper leaves the caller's stream open, since CancellableStream does
            // not override disposal; the caller still owns source and destination.
            using var guarded = new CancellableStream(source, cancellationToken);
            _client.UploadFile(guarded, target, true, uploaded => progress?.Report(new TransferProgress((long)uploaded, total)));
        }, cancellationToken);
    }

    public async Task DownloadAsync(string remotePath, Stream destination, IProgress<TransferProgress>? progress,
        CancellationToken cancellationToken)
    {
        var target = RemotePath.EnsureInside(_remoteRoot, remotePath, "скачивание");
        await EnsureConnectedAsync(cancellationToken);

        await RunAsync("скачивание", target, () =>
        {
            // The size is read before the transfer to serve as the progress total, so a missing
            // file fails here with a not-found classification before anything is written to the
            // destination.
            var total = _client.GetAttributes(target).Size;
            using var guarded = new CancellableStream(destination, cancellationToken);
            _client.DownloadFile(target, guarded, downloaded => progress?.Report(new TransferProgress((long)downloaded, total)));
        }, cancellationToken);
    }

    /// <summary>
    /// Both paths are confined before connecting. The description passed to RunAsync joins them
    /// with an arrow so that error details name both ends.
    /// </summary>
    public async Task RenameAsync(string fromRemotePath, string toRemotePath, CancellationToken cancellationToken)
    {
        var from = RemotePath.EnsureInside(_remoteRoot, fromRemotePath, "переименование");
        var to = RemotePath.EnsureInside(_remoteRoot, toRemotePath, "переименование");
        await EnsureConnectedAsync(cancellationToken);

        await RunAsync("переименование", $"{from} → {to}", () =>
        {
            try
            {
                // The overwrite flag asks for a rename that replaces an existing target in one
                // request.
                _client.RenameFile(from, to, true);
            }
            catch (Exception ex) when (ex is NotSupportedException or SftpException { StatusCode: StatusCode.OperationUnsupported }
                || ex is SshException && ex.Message.Contains("not supported", StringComparison.OrdinalIgnoreCase))
            {
                // Старые серверы не заменяют существующее имя при прямом rename. Without the
                // extension the library refuses with NotSupportedException before asking the server.
                if (_client.Exists(to))
                {
                    // In the fallback the replacement happens in two requests, delete and then
                    // rename, and the target name does not exist between them.
                    _client.DeleteFile(to);
                }
                _client.RenameFile(from, to);
            }
        }, cancellationToken);
    }

    /// <summary>
    /// A missing file is not an error, so deleting twice succeeds.
    /// </summary>
    public async Task DeleteFileAsync(string remotePath, CancellationToken cancellationToken)
    {
        var target = RemotePath.EnsureInside(_remoteRoot, remotePath, "удаление");
        await EnsureConnectedAsync(cancellationToken);

        await RunAsync("удаление", target, () =>
        {
            if (_client.Exists(target))
            {
                _client.DeleteFile(target);
            }
        }, cancellationToken);
    }

    public async Task<bool> DirectoryExistsAsync(string remotePath, CancellationToken cancellationToken)
    {
        var target = RemotePath.EnsureInside(_remoteRoot, remotePath, "проверка каталога");
        await EnsureConnectedAsync(cancellationToken);

        // A path that exists but is a file returns false.
        return await RunAsync("проверка каталога", target, () =>
            _client.Exists(target) && _client.GetAttributes(target).IsDirectory, cancellationToken);
    }

    public async Task<IReadOnlyList<string>> ListDirectoriesAsync(string remotePath, CancellationToken cancellationToken)
    {
        var target = RemotePath.EnsureInside(_remoteRoot, remotePath, "список каталогов");
        await EnsureConnectedAsync(cancellationToken);

        return await RunAsync("список каталогов", target, () =>
            _client.Exists(target)
                ? (IReadOnlyList<string>)_client.ListDirectory(target)
                    .Where(entry => entry.IsDirectory && entry.Name is not "." and not "..")
                    .Select(entry => RemotePath.Combine(target, entry.Name))
                    .ToList()
                : [], cancellationToken);
    }

    /// <summary>
    /// Connects only when the client is not already connected, so this also reconnects after a
    /// dropped session. Cancellation propagates as-is; any other failure is classified as a
    /// "connect" operation against host and port.
    /// </summary>
    private async Task EnsureConnectedAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_client.IsConnected)
        {
            return;
        }
        try
        {
            await _client.ConnectAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw Classify(ex, "подключение", $"{_target.Host}:{_target.Port}");
        }
    }

    /// <summary>
    /// Adapts a void action to the generic overload by returning null.
    /// </summary>
    private async Task RunAsync(string operation, string path, Action action, CancellationToken cancellationToken)
    {
        await RunAsync<object?>(operation, path, () => { action(); return null; }, cancellationToken);
    }

    /// <summary>
    /// The token only stops the work from starting; once the blocking call runs, cancellation comes
    /// from CancellableStream throwing inside it. Already-classified BackupManagerException values
    /// pass through without being wrapped a second time.
    /// </summary>
    private async Task<T> RunAsync<T>(string operation, string path, Func<T> action, CancellationToken cancellationToken)
    {
        try
        {
            return await Task.Run(action, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (ex is not BackupManagerException)
        {
            throw Classify(ex, operation, path);
        }
    }

    /// <summary>
    /// Описание строится для разработчика: в нём операция, путь, сервер и пользователь; паролей в нём нет.
    /// </summary>
    private StorageException Classify(Exception ex, string operation, string path)
    {
        var host = $"{_target.Host}:{_target.Port}";
        var subject = $"Операция «{operation}», путь «{path}», сервер {host}, пользователь «{_target.Username}»";
        // Порядок важен: частные подтипы SshException проверяются раньше общих случаев.
        return ex switch
        {
            // Несовпавший ключ узнаётся ещё до авторизации: пароль этим серверу не передавался.
            SshConnectionException when _offeredFingerprint is not null && _target.SshHostKeyFingerprint?.Trim() != _offeredFingerprint =>
                new StorageException(ErrorCategory.Configuration,
                    $"Ключ сервера SFTP не разрешён в задании: {_offeredFingerprint}. Сверьте его с сервером и разрешите в настройках хранилища.",
                    $"{subject}. Сервер предъявил ключ {_offeredFingerprint}, в задании разрешён «{_target.SshHostKeyFingerprint ?? "никакой"}».", ex),
            SshAuthenticationException => new StorageException(ErrorCategory.Authentication,
                "Сервер SFTP не принял имя или пароль.", $"{subject}. {ex.GetType().Name}: {ex.Message}", ex),
            SftpPermissionDeniedException => new StorageException(ErrorCategory.StorageFull,
                "Сервер отказал в доступе к файлу или каталогу.", $"{subject}. {ex.GetType().Name}: {ex.Message}", ex),
            SftpPathNotFoundException => new StorageException(ErrorCategory.StorageFull,
                "Файл или каталог на сервере не найден.", $"{subject}. {ex.GetType().Name}: {ex.Message}", ex),
            SshOperationTimeoutException or TimeoutException => new StorageException(ErrorCategory.Timeout,
                "Сервер не ответил в отведённое время.", $"{subject}. {ex.GetType().Name}: {ex.Message}", ex),
            System.Net.Sockets.SocketException se => new StorageException(ErrorCategory.Network,
                "Не удалось подключиться к серверу: проверьте адрес, порт и доступность сети.",
                $"{subject}. SocketException {se.SocketErrorCode}: {se.Message}", ex),
            // Потеря связи без несовпавшего ключа.
            IOException or SshConnectionException => new StorageException(ErrorCategory.Network,
                "Соединение с сервером прервано во время передачи данных.",
                $"{subject}. {ex.GetType().Name}: {ex.Message}{(ex.InnerException is { } inner ? $" → {inner.GetType().Name}: {inner.Message}" : string.Empty)}", ex),
            _ => new StorageException(ErrorCategory.Unknown,
                "При работе с хранилищем произошла непредвиденная ошибка.", $"{subject}. {ex.GetType().Name}: {ex.Message}", ex)
        };
    }

    /// <summary>
    /// Idempotent through _disposed. Disconnect errors of the listed types are only logged, so the
    /// client is disposed even when the disconnect fails. The method completes synchronously.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Detaching the handler before disconnecting keeps any late key event from touching this
        // instance.
        _client.HostKeyReceived -= OnHostKeyReceived;
        try
        {
            if (_client.IsConnected)
            {
                _client.Disconnect();
            }
        }
        catch (Exception ex) when (ex is SshException or System.Net.Sockets.SocketException or ObjectDisposedException)
        {
            _logger.LogDebug(ex, "Отключение от {Host} прошло с ошибкой", _target.Host);
        }
        _client.Dispose();
        await ValueTask.CompletedTask;
    }

    /// <summary>
    /// SSH.NET не умеет отменять синхронные операции; большой файл иначе дочитается до конца
    /// даже после кнопки «Остановить». Блоки короткие, поэтому остановка срабатывает быстро.
    /// </summary>
    private sealed class CancellableStream : Stream
    {
        private readonly Stream _inner;
        private readonly CancellationToken _cancellationToken;

        public CancellableStream(Stream inner, CancellationToken cancellationToken)
        {
            _inner = inner;
            _cancellationToken = cancellationToken;
        }

        public override bool CanRead => _inner.CanRead;
        public override bool CanSeek => _inner.CanSeek;
        public override bool CanWrite => _inner.CanWrite;
        public override long Length => _inner.Length;
        public override long Position { get => _inner.Position; set => _inner.Position = value; }
        public override void Flush() => _inner.Flush();
        public override int Read(byte[] buffer, int offset, int count)
        {
            // The check happens before the inner read, so a block already in progress finishes and
            // the next one is refused.
            _cancellationToken.ThrowIfCancellationRequested();
            return _inner.Read(buffer, offset, count);
        }
        public override long Seek(long offset, SeekOrigin origin) => _inner.Seek(offset, origin);
        public override void SetLength(long value) => _inner.SetLength(value);
        public override void Write(byte[] buffer, int offset, int count)
        {
            _cancellationToken.ThrowIfCancellationRequested();
            _inner.Write(buffer, offset, count);
        }
    }
}
