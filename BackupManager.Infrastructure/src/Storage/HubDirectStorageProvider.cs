/*
 * Implements a storage provider that exchanges files with a reports hub over HTTPS. It trusts the
 * server only when the server's public-key fingerprint equals the pin carried in a connection
 * code. The constructor parses that code, checks the root path and host, and builds one HttpClient
 * with a bearer header and a certificate callback. Each public operation normalizes its path,
 * pings the hub once through EnsureVerifiedAsync, then sends its request through SendAsync and
 * EnsureSuccessAsync. Transport exceptions go to Classify, which reads the mismatch fields set by
 * ValidateCertificate, so a rejected handshake is reported as a wrong connection code rather than
 * a generic network failure.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using BackupManager.Application.Serialization;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Errors;
using BackupManager.Core.Model;
using BackupManager.Core.Security;
using BackupManager.Core.Storage;
using Microsoft.Extensions.Logging;

namespace BackupManager.Infrastructure.Storage;

/// <summary>
/// Прямая передача в центр отчётов по коду подключения — по HTTPS с ключом сертификата центра, закреплённым в коде.
/// Файлы заданий пишутся в папку /reports центра.
/// </summary>
public sealed class HubDirectStorageProvider : IStorageProvider, IAsyncDisposable
{
    /// <summary>
    /// Общий тайм-аут одного запроса к центру.
    /// </summary>
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Корень центра отчётов не хранит произвольные папки: файлы заданий идут напрямую в эту папку.
    /// </summary>
    private static readonly string ReportsFolder = "/reports";

    /// <summary>
    /// Built from the shared backup options with case-insensitive property matching added, so the
    /// shared options stay unchanged. Only GetJsonAsync uses it.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(BackupJson.Options) { PropertyNameCaseInsensitive = true };

    private readonly StorageTarget _target;
    private readonly ILogger<HubDirectStorageProvider> _logger;
    /// <summary>
    /// Expected key fingerprint taken from the connection code. ValidateCertificate compares
    /// against it, and error details show it in hex.
    /// </summary>
    private readonly byte[] _pin;
    /// <summary>
    /// Ends with a slash, so the relative strings built by Action resolve beneath /direct/v1/ and
    /// not beside it.
    /// </summary>
    private readonly Uri _baseUri;
    private readonly HttpClient _http;

    // Результат проверки сертификата запоминается в ValidateCertificate, чтобы Classify могла объяснить отказ TLS.
    private bool _pinMismatch;
    /// <summary>
    /// Hex fingerprint of the certificate that failed the pin check, or null if no certificate was
    /// presented. Classify puts it into the technical details.
    /// </summary>
    private string? _presentedPin;
    /// <summary>
    /// Set after the first successful ping. Nothing clears it, so every later call on this instance
    /// skips the ping.
    /// </summary>
    private bool _verified;
    /// <summary>
    /// Set by DisposeAsync. EnsureVerifiedAsync checks it and throws ObjectDisposedException before
    /// any request is sent.
    /// </summary>
    private bool _disposed;

    public HubDirectStorageProvider(StorageTarget target, string connectionCode, ILogger<HubDirectStorageProvider> logger, HttpMessageHandler? innerHandler = null)
    {
        _target = target;
        _logger = logger;

        // A non-null problem means the code was rejected. The technical details name the secret
        // id, not the code itself.
        var problem = HubConnectionCode.TryParse(connectionCode, out var bearer, out var pin);
        if (problem is not null) throw new ConfigurationException($"Код подключения к центру отчётов не подходит: {problem}. Возьмите код в центре: Настройки → Хранилища → Приём напрямую.", $"HubConnectionCode.TryParse для {target.Host}:{target.Port}: {problem}. Секрет «{target.PasswordSecretId}».");
        _pin = pin;

        // Only the root "/" is accepted after normalization. For example, "/backups" fails here at
        // construction, before any network traffic.
        if (RemotePath.Normalize(target.RemoteRootPath) != "/") throw new ConfigurationException("У центра отчётов напрямую корневая папка всегда «/»: другие папки центр не отдаёт.", $"StorageTarget.RemoteRootPath = «{target.RemoteRootPath}» для вида {nameof(StorageKind.Hub)} ({target.Host}:{target.Port}).");

        _baseUri = BuildBaseUri(target.Host, target.Port);

        // When a handler is passed in, none of the settings below apply, including the pinning
        // callback, so certificate checking then depends entirely on that handler.
        var handler = innerHandler ?? new SocketsHttpHandler
        {
            // Таймаут соединения обязан быть не длиннее общего запроса: иначе он никогда не сработает.
            ConnectTimeout = target.ConnectTimeout < RequestTimeout ? target.ConnectTimeout : RequestTimeout,
            AllowAutoRedirect = false,
            UseProxy = false,
            SslOptions = new SslClientAuthenticationOptions { RemoteCertificateValidationCallback = ValidateCertificate },
        };

        // disposeHandler is true, so disposing _http in DisposeAsync also disposes the handler,
        // including one supplied by the caller.
        _http = new HttpClient(handler, disposeHandler: true)
        {
            BaseAddress = _baseUri,
            Timeout = RequestTimeout,
        };
        // Set as a default header, so every request carries it, including the ping.
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", HubConnectionCode.BearerOf(bearer));
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("DralarexBackupper/1.3");
    }

    /// <summary>
    /// Адрес центра. Цель могла прийти из сети или быть изменена вручную, поэтому Uri не пишется по конкатенации:
    /// <c>192.168.1.10/HOST</c> сделал бы хостом <c>192.168.1.10</c>, а путём — <c>HOST</c>.
    /// </summary>
    public static Uri BuildBaseUri(string host, int port)
    {
        // A null host becomes an empty string, and CheckHostName reports Unknown for it, so null
        // and blank hosts both fail the next check.
        var safeHost = (host ?? string.Empty).Trim();
        // Uri.CheckHostName отвергает строки со схемой, портом и косыми чертами.
        if (Uri.CheckHostName(safeHost) == UriHostNameType.Unknown)
            throw new ConfigurationException(
                $"Адрес компьютера центра «{host}» указан неверно: нужно только имя компьютера или IP-адрес, например 192.168.1.10 или HUB-PC, — без https://, порта и косых черт.",
                $"StorageTarget.Host = «{host}» не разбирается как имя узла (Uri.CheckHostName = {nameof(UriHostNameType.Unknown)}).");
        // The pattern rejects 0, negative numbers and anything above 65535.
        if (port is <= 0 or > 65535)
            throw new ConfigurationException(
                $"Порт центра отчётов {port} недопустим: нужен номер от 1 до 65535.",
                $"StorageTarget.Port = {port} вне диапазона 1..65535 для {safeHost}.");

        // Example: host "HUB-PC" and port 8443 give an https address on port 8443 with path
        // /direct/v1/, so a later "ping" resolves to /direct/v1/ping.
        return new UriBuilder(Uri.UriSchemeHttps, safeHost, port, "/direct/v1/").Uri;
    }

    /// <summary>
    /// Сравнение в константное время не выдаёт первое расхождение по задержке ответа; длина отпечатка не секрет.
    /// </summary>
    public static bool CertificateMatchesPin(X509Certificate? certificate, ReadOnlySpan<byte> pin)
    {
        // A missing certificate, or a pin of any length other than 10 bytes, yields false without
        // computing a fingerprint, so the callback rejects the connection.
        if (certificate is null || pin.Length != 10) return false;
        // FixedTimeEquals also returns false when the two lengths differ. Its first argument is
        // the fingerprint of the presented key.
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(PinOf(certificate), pin);
    }

    /// <summary>
    /// The fingerprint is computed from the SubjectPublicKeyInfo only, so a reissued certificate
    /// with the same key still matches the pin.
    /// </summary>
    private static byte[] PinOf(X509Certificate certificate)
    {
        // В TLS предъявленный сертификат уже X509Certificate2 — без лишней копии; другие потомки разбираем сами.
        if (certificate is X509Certificate2 modern) return HubConnectionCode.PinOf(modern.PublicKey.ExportSubjectPublicKeyInfo());
        // A temporary X509Certificate2 is built for other certificate types and disposed once the
        // fingerprint is taken.
        using var parsed = new X509Certificate2(certificate);
        return HubConnectionCode.PinOf(parsed.PublicKey.ExportSubjectPublicKeyInfo());
    }

    /// <summary>
    /// Доверие определяется только ключом, закреплённым в коде подключения. При несовпадении предъявленный отпечаток
    /// запоминается для сообщения об ошибке, и соединение отклоняется.
    /// </summary>
    private bool ValidateCertificate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        // The chain and the policy errors play no part in the decision: a self-signed certificate
        // is accepted when its key matches, and the errors are only logged.
        if (CertificateMatchesPin(certificate, _pin)) return true;

        // This flag, together with the presented pin, is read by Classify when the failed
        // handshake surfaces as an exception from SendAsync.
        _pinMismatch = true;
        _presentedPin = certificate is null ? null : DescribePin(certificate);
        _logger.LogError(
            "Сертификат {Host}:{Port} не совпадает с кодом подключения: отпечаток ключа {Presented}, ожидался {Expected}. Ошибки TLS: {Errors}",
            _target.Host, _target.Port, _presentedPin ?? "сертификат не предъявлен", Convert.ToHexString(_pin), errors);
        // Returning false aborts the TLS handshake. HttpClient then throws, and SendAsync routes
        // the exception to Classify.
        return false;
    }

    private static string DescribePin(X509Certificate certificate) => Convert.ToHexString(PinOf(certificate));

    /// <summary>
    /// Проверка по шагам: подключение и код, чтение папки отчётов, запись и удаление проверочного файла.
    /// </summary>
    public async Task<StorageTestResult> TestConnectionAsync(string remotePath, CancellationToken cancellationToken)
    {
        // Steps are added in order: connection, sign-in, folder, write. The catch at the end
        // relies on this count.
        var steps = new List<StorageTestStep>();

        // UI даёт только корневую папку центра; рабочий каталог заданий назначает сам вид.
        var namedPath = RemotePath.Normalize(remotePath);
        // Examples: "/" becomes "/reports"; "/reports" stays as it is; "/x/Reports" also stays,
        // because the last segment is compared ignoring case.
        var rootPath = RemotePath.GetFileName(namedPath).Equals("reports", StringComparison.OrdinalIgnoreCase)
            ? namedPath
            : RemotePath.Combine(namedPath, "reports");

        try
        {
            // The ping runs here if no earlier call has verified the connection. Only the
            // program's own exceptions are caught; user cancellation propagates.
            await EnsureVerifiedAsync(cancellationToken);
            steps.Add(new StorageTestStep("Подключение", true, $"центр отчётов {_target.Host}:{_target.Port}"));
            steps.Add(new StorageTestStep("Вход", true, "код подключения принят"));
        }
        catch (BackupManagerException exception)
        {
            _logger.LogWarning(exception, "Проверка хранилища {Host}:{Port} не прошла: {Details}", _target.Host, _target.Port, exception.TechnicalDetails);
            // Authentication failures are shown against the sign-in step, and every other failure
            // against the connection step.
            steps.Add(new StorageTestStep(exception.Category == ErrorCategory.Authentication ? "Вход" : "Подключение", false, exception.TechnicalDetails));
            return new StorageTestResult { Success = false, Steps = steps, Summary = exception.UserMessage, ErrorCategory = exception.Category };
        }

        try
        {
            // A missing folder comes back as an empty list, because GetJsonAsync turns a 404 into
            // null.
            var entries = await ListFilesAsync(rootPath, cancellationToken);
            steps.Add(new StorageTestStep("Каталог", true, $"доступен «{rootPath}», файлов: {entries.Count}"));

            // A fresh GUID in the name keeps each probe from colliding with earlier probes or
            // existing files.
            var probePath = RemotePath.Combine(rootPath, $".bm-test-{Guid.NewGuid():N}.tmp");
            var probeData = "BackupManager connection test"u8.ToArray();
            using (var source = new MemoryStream(probeData))
                await UploadAsync(source, probePath, probeData.Length, progress: null, cancellationToken);

            // The file is deleted before the size comparison, so a mismatched probe is still
            // removed.
            var created = await GetFileInfoAsync(probePath, cancellationToken);
            await DeleteFileAsync(probePath, cancellationToken);

            // null means the info request returned 404. The probe is 29 bytes, so a hub reporting
            // 0 produces a failed write step reading "0 вместо 29".
            if (created is null || created.SizeBytes != probeData.Length)
            {
                // The size is formatted with the invariant culture, so the digits do not depend on
                // the machine's regional settings.
                steps.Add(new StorageTestStep("Запись", false, $"размер проверочного файла в центре {created?.SizeBytes.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "неизвестен"} вместо {probeData.Length}"));
                return new StorageTestResult { Success = false, Steps = steps, Summary = "Центр принял файл, но его размер не совпал с отправленным.", ErrorCategory = ErrorCategory.StorageFull };
            }

            steps.Add(new StorageTestStep("Запись", true, "проверочный файл загружен, проверен и удалён"));
            return new StorageTestResult { Success = true, Steps = steps, Summary = $"Центр отчётов {_target.Host}:{_target.Port} на связи, папка «{rootPath}» доступна для записи." };
        }
        catch (BackupManagerException exception)
        {
            // Пока шаг каталога не записан, ошибка относится к нему, после — к записи.
            steps.Add(new StorageTestStep(steps.Count < 3 ? "Каталог" : "Запись", false, exception.UserMessage));
            // The category comes from the exception, so the caller can tell a timeout apart from
            // an authentication or storage error.
            return new StorageTestResult { Success = false, Steps = steps, Summary = exception.UserMessage, ErrorCategory = exception.Category };
        }
    }

    /// <summary>
    /// У корня центра всегда есть папка <see cref="ReportsFolder"/>, поэтому создавать её не требуется. Любой другой
    /// путь центра не принимает и отказывает говорящим сообщением — чтобы не ждать типового «не удалось создать»
    /// у пользователя, которому придётся справляться без программиста.
    /// </summary>
    public async Task EnsureDirectoryAsync(string remotePath, CancellationToken cancellationToken)
    {
        // Only "/" and "/reports" pass after normalization. Nothing is created; the call only
        // checks that the hub is reachable.
        var path = RemotePath.Normalize(remotePath);
        if (path != "/" && path != ReportsFolder)
            throw new StorageException(ErrorCategory.Configuration, $"В центре отчётов напрямую есть только папка «{ReportsFolder}»; папку «{path}» создать нельзя.", $"{nameof(EnsureDirectoryAsync)}(«{remotePath}») для центра {_baseUri}.");
        await EnsureVerifiedAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<RemoteFileInfo>> ListFilesAsync(string remotePath, CancellationToken cancellationToken)
    {
        var path = RemotePath.Normalize(remotePath);
        await EnsureVerifiedAsync(cancellationToken);
        // The list action is queried with the normalized path.
        var files = await GetJsonAsync<List<HubDirectFile>>("list", "path", path, "получение списка файлов", cancellationToken);
        return files is null ? [] : files.Select(ToRemote).ToList();
    }

    public async Task<IReadOnlyList<string>> ListDirectoriesAsync(string remotePath, CancellationToken cancellationToken)
    {
        var path = RemotePath.Normalize(remotePath);
        await EnsureVerifiedAsync(cancellationToken);
        var directories = await GetJsonAsync<List<string>>("dirs", "path", path, "получение списка каталогов", cancellationToken);
        // Each returned path is normalized so that DirectoryExistsAsync can match it with exact
        // ordinal equality.
        return directories is null ? [] : directories.Select(RemotePath.Normalize).ToList();
    }

    public async Task<bool> DirectoryExistsAsync(string remotePath, CancellationToken cancellationToken)
    {
        var path = RemotePath.Normalize(remotePath);
        await EnsureVerifiedAsync(cancellationToken);
        // The root counts as existing once the ping succeeds; no listing is requested for it.
        if (path == "/") return true;

        // Example: "/reports" lists the parent "/" and must appear there exactly. The comparison
        // is ordinal, so "/Reports" would not match.
        var content = await ListDirectoriesAsync(RemotePath.GetParent(path), cancellationToken);
        return content.Contains(path, StringComparer.Ordinal);
    }

    public async Task<RemoteFileInfo?> GetFileInfoAsync(string remotePath, CancellationToken cancellationToken)
    {
        var path = RemotePath.Normalize(remotePath);
        await EnsureVerifiedAsync(cancellationToken);
        // A 404 gives null, meaning the file does not exist; other error codes throw.
        var file = await GetJsonAsync<HubDirectFile>("info", "path", path, "получение сведений о файле", cancellationToken);
        return file is null ? null : ToRemote(file);
    }

    /// <summary>
    /// Поток читается в память целиком: центр принимает файл одним запросом и не больше 8 МБ.
    /// </summary>
    public async Task UploadAsync(Stream source, string remotePath, long? expectedLength, IProgress<TransferProgress>? progress, CancellationToken cancellationToken)
    {
        var path = RemotePath.Normalize(remotePath);
        // The name check runs before the ping, so a forbidden name fails without any network
        // traffic.
        EnsureClientWritable(path, "загрузка файла");
        await EnsureVerifiedAsync(cancellationToken);

        using var buffer = new MemoryStream();
        await source.CopyToAsync(buffer, cancellationToken);
        // The limit applies to the buffered length: 8388608 bytes (8 × 1024 × 1024) passes, and
        // one more byte throws StorageFull before any request is sent.
        if (buffer.Length > 8388608L)
            throw new StorageException(ErrorCategory.StorageFull, $"Файл «{RemotePath.GetFileName(path)}» больше 8 МБ: центр напрямую такие не принимает.", $"Загрузка «{path}» в {_baseUri}: {buffer.Length} байт при пределе 8388608.");

        // The same array serves as the request body and as the progress total.
        var bytes = buffer.ToArray();
        using var request = new HttpRequestMessage(HttpMethod.Put, Action("file", ("path", path)))
        {
            Content = new ByteArrayContent(bytes),
        };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

        using var response = await SendAsync(request, "загрузка файла", path, cancellationToken);
        await EnsureSuccessAsync(response, "загрузка файла", path, cancellationToken);
        // Progress is reported once, as complete, and only after the hub has confirmed success.
        progress?.Report(new TransferProgress(bytes.Length, bytes.Length));
    }

    public async Task DownloadAsync(string remotePath, Stream destination, IProgress<TransferProgress>? progress, CancellationToken cancellationToken)
    {
        var path = RemotePath.Normalize(remotePath);
        await EnsureVerifiedAsync(cancellationToken);

        using var request = new HttpRequestMessage(HttpMethod.Get, Action("file", ("path", path)));
        using var response = await SendAsync(request, "скачивание файла", path, cancellationToken);
        // A non-success status throws here, before any byte reaches destination.
        await EnsureSuccessAsync(response, "скачивание файла", path, cancellationToken);

        // Тело читается целиком до записи: при обрыве в destination не попадут частичные байты.
        try
        {
            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            await destination.WriteAsync(bytes, cancellationToken);
            await destination.FlushAsync(cancellationToken);
            progress?.Report(new TransferProgress(bytes.Length, bytes.Length));
        }
        catch (Exception ex) when (!IsPassthrough(ex, cancellationToken))
        {
            // Failures while reading the body or writing to destination are both mapped through
            // Classify.
            throw Classify(ex, "скачивание файла", path);
        }
    }

    public async Task RenameAsync(string fromRemotePath, string toRemotePath, CancellationToken cancellationToken)
    {
        var from = RemotePath.Normalize(fromRemotePath);
        var to = RemotePath.Normalize(toRemotePath);
        // Both the source and the target names must carry an allowed ending, so a rename cannot
        // move a file outside the permitted names.
        EnsureClientWritable(from, "переименование файла");
        EnsureClientWritable(to, "переименование файла");
        await EnsureVerifiedAsync(cancellationToken);

        using var request = new HttpRequestMessage(HttpMethod.Post, Action("rename", ("from", from), ("to", to)));
        // The "from → to" text takes the place of the path in error messages.
        using var response = await SendAsync(request, "переименование файла", $"{from} → {to}", cancellationToken);
        await EnsureSuccessAsync(response, "переименование файла", $"{from} → {to}", cancellationToken);
    }

    public async Task DeleteFileAsync(string remotePath, CancellationToken cancellationToken)
    {
        var path = RemotePath.Normalize(remotePath);
        EnsureClientWritable(path, "удаление файла");
        await EnsureVerifiedAsync(cancellationToken);

        using var request = new HttpRequestMessage(HttpMethod.Delete, Action("file", ("path", path)));
        using var response = await SendAsync(request, "удаление файла", path, cancellationToken);
        await EnsureSuccessAsync(response, "удаление файла", path, cancellationToken);
        // Only successful deletions are logged; a failed status has already thrown in
        // EnsureSuccessAsync.
        _logger.LogInformation("Удалён файл {Path} в центре {Host}:{Port}", path, _target.Host, _target.Port);
    }

    /// <summary>Проверяет связь с центром один раз за жизнь вида, до первой операции.</summary>
    private async Task EnsureVerifiedAsync(CancellationToken cancellationToken)
    {
        // The disposal check runs on every call, even after verification, so a disposed provider
        // never reaches _http.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_verified) return;

        using var request = new HttpRequestMessage(HttpMethod.Get, Action("ping"));
        using var response = await SendAsync(request, "подключение", "/", cancellationToken);
        // A failed ping throws before _verified is set, so the next operation tries the ping
        // again.
        await EnsureSuccessAsync(response, "подключение", "/", cancellationToken);

        _verified = true;
        _logger.LogDebug("Установлено соединение с центром отчётов {Uri}", _baseUri);
    }

    /// <summary>
    /// Программе разрешено записывать и удалять в центре только файлы с допустимыми окончаниями имени.
    /// </summary>
    private void EnsureClientWritable(string path, string operation)
    {
        var name = RemotePath.GetFileName(path);
        // Only the file name is checked, ignoring case, so the folder part of the path plays no
        // role.
        if (!HubDirectProtocol.ClientWritableSuffixes.Any(suffix => name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)))
            throw new StorageException(ErrorCategory.Configuration,
                $"Файл «{name}» нельзя записывать или удалять в центре отчётов: программе разрешены только свои файлы ({string.Join(", ", HubDirectProtocol.ClientWritableSuffixes)}).",
                $"Операция «{operation}», путь «{path}», центр {_baseUri}.");
    }

    /// <summary>
    /// GET-запрос с ответом в JSON; код 404 означает, что объекта нет, и даёт null.
    /// </summary>
    private async Task<T?> GetJsonAsync<T>(string action, string parameter, string path, string operation, CancellationToken cancellationToken) where T : class
    {
        // Example: Action("list", ("path", "/reports")) produces "list?path=%2Freports".
        using var request = new HttpRequestMessage(HttpMethod.Get, Action(action, (parameter, path)));
        using var response = await SendAsync(request, operation, path, cancellationToken);
        // A 404 is handled before EnsureSuccessAsync, which would otherwise turn it into a "file
        // not found" exception.
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        await EnsureSuccessAsync(response, operation, path, cancellationToken);

        string payload;
        try
        {
            payload = await response.Content.ReadAsStringAsync(cancellationToken);
        }
        catch (Exception ex) when (!IsPassthrough(ex, cancellationToken))
        {
            // A connection that breaks while the body is being read is classified the same way as
            // a failed send.
            throw Classify(ex, operation, path);
        }

        try
        {
            // A JSON literal null is turned into an error, so after a 200 response callers get an
            // object; null comes only from a 404.
            return JsonSerializer.Deserialize<T>(payload, JsonOptions) ?? throw new JsonException("ответ пуст (null)");
        }
        catch (JsonException ex)
        {
            // The raw payload is capped at 300 characters by Shorten before it goes into the
            // details.
            throw new StorageException(ErrorCategory.StorageFull, "Центр отчётов прислал ответ, который программа не понимает: возможно, версии центра и программы не совпадают.", $"Операция «{operation}», путь «{path}», центр {_baseUri}. Ответ: {Shorten(payload)}. {ex.Message}", ex);
        }
    }

    /// <summary>
    /// The full path is normalized so that it compares equal to paths built with RemotePath on this
    /// side.
    /// </summary>
    private static RemoteFileInfo ToRemote(HubDirectFile file) => new()
    {
        Name = file.Name,
        FullPath = RemotePath.Normalize(file.FullPath),
        SizeBytes = file.SizeBytes,
        ModifiedUtc = file.LastModifiedUtc,
    };

    /// <summary>Собирает относительный адрес запроса: действие и экранированные значения параметров.</summary>
    public static string Action(string action, params (string Name, string Value)[] query)
    {
        // With no parameters, the bare action is returned, for example "ping".
        if (query.Length == 0) return action;
        // Only values are escaped; names are inserted as given. Example: the value "/a b" becomes
        // "%2Fa%20b".
        return $"{action}?{string.Join('&', query.Select(q => $"{q.Name}={Uri.EscapeDataString(q.Value)}"))}";
    }

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, string operation, string path, CancellationToken cancellationToken)
    {
        try
        {
            // The response is returned undisposed; each caller owns it through its own using.
            return await _http.SendAsync(request, cancellationToken);
        }
        catch (Exception ex) when (!IsPassthrough(ex, cancellationToken))
        {
            // Cancellation requested by the caller and the program's own exceptions pass through
            // unchanged; everything else is mapped.
            throw Classify(ex, operation, path);
        }
    }

    /// <summary>
    /// Собственные исключения программы и отмена по <paramref name="cancellationToken"/> проходят без изменений.
    /// Отмена без запроса пользователя — это истёкший <see cref="RequestTimeout"/> у <see cref="HttpClient"/>,
    /// она классифицируется как сетевой тайм-аут.
    /// </summary>
    private static bool IsPassthrough(Exception ex, CancellationToken cancellationToken) =>
        ex is BackupManagerException || (ex is OperationCanceledException && cancellationToken.IsCancellationRequested);

    private async Task EnsureSuccessAsync(HttpResponseMessage response, string operation, string path, CancellationToken cancellationToken)
    {
        // On 2xx the body is left unread for the caller.
        if (response.IsSuccessStatusCode) return;

        string detail;
        try
        {
            // The body is trimmed and capped at 300 characters before being quoted in messages.
            detail = Shorten((await response.Content.ReadAsStringAsync(cancellationToken)).Trim());
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Ошибка чтения тела не заменяет код ответа: он и определяет сообщение.
            detail = $"(тело ответа не прочитано: {ex.GetType().Name}: {ex.Message})";
        }

        var code = (int)response.StatusCode;
        var technicalDetails = $"Операция «{operation}», путь «{path}», центр {_baseUri}. Ответ центра: {code} {response.ReasonPhrase} {detail}".Trim();
        // When the body is empty, user messages get no trailing "Ответ центра" fragment.
        var suffix = detail.Length > 0 ? $" Ответ центра: {detail}" : string.Empty;

        // Arms are tested in order: 507 matches the storage arm before the general ≥500 arm, 503
        // falls to Network, and 400 falls to the last arm.
        throw response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => new StorageException(ErrorCategory.Authentication, "Центр отчётов не принял код подключения: код не подходит — возьмите новый в центре: Настройки → Хранилища.", technicalDetails),
            HttpStatusCode.Forbidden => new StorageException(ErrorCategory.Authentication, $"Центр отчётов {_target.Host} отказал: центр принимает программы только из локальной сети.{suffix}", technicalDetails),
            HttpStatusCode.NotFound => new StorageException(ErrorCategory.StorageFull, $"В центре отчётов нет файла «{path}».{suffix}", technicalDetails),
            HttpStatusCode.RequestEntityTooLarge => new StorageException(ErrorCategory.StorageFull, $"Центр отчётов не принял файл «{path}»: он слишком большой.{suffix}", technicalDetails),
            HttpStatusCode.InsufficientStorage => new StorageException(ErrorCategory.StorageFull, $"На компьютере центра отчётов {_target.Host} не хватает места для входящих файлов.{suffix}", technicalDetails),
            _ when code >= 500 => new StorageException(ErrorCategory.Network, $"Центр отчётов {_target.Host} ответил ошибкой {code} {response.ReasonPhrase}.{suffix}", technicalDetails),
            _ => new StorageException(ErrorCategory.StorageFull, $"Центр отчётов {_target.Host} вернул ошибку {code} {response.ReasonPhrase}.{suffix}", technicalDetails),
        };
    }

    /// <summary>
    /// Переводит исключение обмена в <see cref="StorageException"/> по типу: несовпадение ключа сертификата,
    /// тайм-аут, несостоявшееся рукопожатие TLS, сетевая ошибка, обрыв соединения, прочее.
    /// </summary>
    private StorageException Classify(Exception ex, string operation, string path)
    {
        var endpoint = $"{_target.Host}:{_target.Port}";
        // These two strings prefix the details of every exception built below.
        var details = $"Операция «{operation}», путь «{path}», центр {_baseUri}";

        // Checked before the exception type, because a pin rejection arrives as an
        // HttpRequestException wrapping an AuthenticationException and would otherwise land in the
        // TLS arm.
        if (_pinMismatch)
            return new StorageException(ErrorCategory.Configuration,
                $"Сертификат центра {endpoint} не совпадает с кодом подключения: это не тот центр или код устарел. Возьмите новый код в центре: Настройки → Хранилища → Приём напрямую.",
                $"{details}. Отпечаток ключа предъявленного сертификата: {_presentedPin ?? "сертификат не предъявлен"}, " +
                $"по коду ожидался {Convert.ToHexString(_pin)}. {ex.GetType().Name}: {ex.Message}", ex);

        // Only cancellations the caller did not request reach here, because IsPassthrough lets the
        // caller's own cancellation through. HttpClient reports its 30 s timeout as a
        // cancellation, so it becomes Timeout.
        return ex switch
        {
            OperationCanceledException or TimeoutException => new StorageException(
                ErrorCategory.Timeout,
                $"Центр отчётов {endpoint} не ответил за {RequestTimeout.TotalSeconds:0} с: проверьте, что компьютер центра включён и центр запущен.",
                $"{details}. {ex.GetType().Name}: {ex.Message} {ex.InnerException?.Message}".Trim(), ex),

            // Несовпадение ключа распознано выше; здесь ошибка TLS означает, что рукопожатие не состоялось
            // (не то ПО на порту, шифрование не согласовано).
            HttpRequestException { InnerException: AuthenticationException } tls => new StorageException(
                ErrorCategory.Network,
                $"Не удалось установить защищённое соединение с центром отчётов {endpoint}: на этом порту отвечает не приём центра или шифрование не согласовано.",
                $"{details}. HttpRequestException ({tls.HttpRequestError}): {tls.Message} {tls.InnerException?.Message}", ex),

            HttpRequestException request => new StorageException(
                ErrorCategory.Network,
                $"Не удалось подключиться к центру отчётов {endpoint}: проверьте адрес и порт, что центр запущен и приём напрямую включён, а брандмауэр компьютера центра пропускает этот порт.{(request.InnerException is SocketException socket ? $" ({socket.SocketErrorCode})" : string.Empty)}",
                $"{details}. HttpRequestException ({request.HttpRequestError}): {request.Message} {request.InnerException?.Message}", ex),

            IOException io => new StorageException(ErrorCategory.Network, $"Соединение с центром отчётов {endpoint} прервано во время передачи данных.", $"{details}. {io.GetType().Name}: {io.Message}", ex),

            _ => new StorageException(ErrorCategory.Unknown, $"При обмене с центром отчётов {endpoint} произошла непредвиденная ошибка.", $"{details}. {ex.GetType().Name}: {ex.Message}", ex),
        };
    }

    /// <summary>
    /// Example: a 500-character text becomes its first 300 characters plus "…", 301 characters in
    /// all.
    /// </summary>
    private static string Shorten(string text) => text.Length <= 300 ? text : text[..300] + "…";

    /// <summary>Освобождает HttpClient и его пул соединений.</summary>
    public ValueTask DisposeAsync()
    {
        // A second call finds _disposed already set and does nothing.
        if (!_disposed)
        {
            _disposed = true;
            _http.Dispose();
        }
        // Disposal is synchronous, so an already completed task is returned.
        return ValueTask.CompletedTask;
    }
}
