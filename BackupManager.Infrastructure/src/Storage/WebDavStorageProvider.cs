/*
 * Implements the storage-provider operations against a WebDAV server through one HttpClient:
 * testing the connection, creating and listing directories, reading file info and quota,
 * uploading, downloading, renaming and deleting. Each public operation first confines its path to
 * the job's root with RemotePath.EnsureInside, then calls EnsureVerifiedAsync, which sends one
 * PROPFIND to the base address and remembers success, and only then sends its own requests. Paths
 * become escaped URIs through UriFor, and PROPFIND replies are parsed by ParseMultistatus into
 * DavEntry records. Non-success statuses go through EnsureSuccessAsync and other exceptions
 * through Classify, and both produce a StorageException with a user message and technical details.
 * ValidateCertificate runs inside the TLS handshake and stores the server certificate and a
 * rejection flag in fields that Classify and ProbeCertificateAsync read afterwards.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Errors;
using BackupManager.Core.Ipc;
using BackupManager.Core.Model;
using BackupManager.Core.Security;
using BackupManager.Core.Storage;
using Microsoft.Extensions.Logging;

namespace BackupManager.Infrastructure.Storage;

/// <summary>
/// Хранилище, доступное по WebDAV: корпоративный NextCloud/ownCloud и общедоступные
/// сервисы вроде Яндекс.Диска. Обращения к серверу идут единым путём
/// (PROPFIND с лимитом глубины, MKCOL по одному сегменту, PUT, MOVE, DELETE),
/// свойства разбираются в пространстве имён <c>DAV:</c>.
///
/// Тело загрузки передаётся потоком; при скачивании ответ читается по мере поступления
/// (<c>HttpCompletionOption.ResponseHeadersRead</c>).
/// </summary>
public sealed class WebDavStorageProvider : IStorageProvider, IAsyncDisposable
{
    /// <summary>
    /// Every element lookup builds its XName from this namespace, so matching does not depend on
    /// the prefix the server chooses (d:, D: or any other).
    /// </summary>
    private static readonly XNamespace Dav = "DAV:";

    /// <summary>Короткий общий <c>D:propfind</c>: тип ресурса, длина, время изменения.</summary>
    private static readonly string PropfindBody = """
        <?xml version="1.0" encoding="utf-8"?>
        <d:propfind xmlns:d="DAV:">
          <d:prop><d:resourcetype/><d:getcontentlength/><d:getlastmodified/></d:prop>
        </d:propfind>
        """;

    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576 bytes. It is both the StreamContent buffer size for uploads and
    /// the read buffer size in CopyAsync for downloads.
    /// </summary>
    private const int CopyBufferSize = 1 << 20;

    private readonly StorageTarget _target;
    private readonly ILogger<WebDavStorageProvider> _logger;
    private readonly string _remoteRoot;
    private readonly Uri _baseUri;
    private readonly HttpClient _http;
    /// <summary>
    /// Holds the last certificate seen by ValidateCertificate and is overwritten on each handshake.
    /// It stays null if the server sent no certificate or no handshake has happened yet.
    /// </summary>
    private StorageCertificateInfo? _serverCertificate;
    /// <summary>
    /// Set when a certificate is rejected and never reset afterwards, so from then on Classify
    /// reports any failure of this instance as a certificate configuration error.
    /// </summary>
    private bool _certificateRejected;
    /// <summary>
    /// Becomes true only after the verification PROPFIND succeeds, and is never reset. Later
    /// operations skip the check.
    /// </summary>
    private bool _verified;
    /// <summary>
    /// Set by DisposeAsync. EnsureVerifiedAsync checks it, so every public operation that calls
    /// that method fails after disposal.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Builds the single HttpClient that every operation uses. The password is used only to build
    /// the Basic header below and is not kept in a field.
    /// </summary>
    public WebDavStorageProvider(StorageTarget target, string password, ILogger<WebDavStorageProvider> logger)
    {
        _target = target;
        _logger = logger;
        // The root is normalized once here, so each EnsureInside call compares paths against the
        // same form.
        _remoteRoot = RemotePath.Normalize(target.RemoteRootPath);
        // ParseBaseUri throws ConfigurationException on a bad host, so a misconfigured address
        // fails at construction, before any request is sent.
        _baseUri = ParseBaseUri(target.Host);

        var socketsHandler = new SocketsHttpHandler
        {
            // Таймаут соединения — из задания. Перенаправления запрещены:
            // автоматический редирект повторил бы исходные заголовки (включая авторизацию)
            // на чужой адрес.
            ConnectTimeout = target.ConnectTimeout,
            AllowAutoRedirect = false,
            // Keep-alive пинги работают только при активных запросах и следуют настройке
            // задания; по умолчанию KeepAlivePingDelay = Timeout.InfiniteTimeSpan, то есть
            // выключены — мёртвое соединение обнаруживал бы только TCP-таймаут ОС.
            KeepAlivePingDelay = target.DataTimeout,
            KeepAlivePingTimeout = target.DataTimeout,
            KeepAlivePingPolicy = HttpKeepAlivePingPolicy.WithActiveRequests,
            SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = ValidateCertificate
            }
        };

        // Requests pass through StallTimeoutHandler, which is given DataTimeout, before reaching
        // the sockets handler. Because disposeHandler is true, disposing _http also disposes both
        // handlers.
        _http = new HttpClient(new StallTimeoutHandler(target.DataTimeout, socketsHandler), disposeHandler: true)
        {
            BaseAddress = _baseUri,

            // Таймаут соединения и каждого чтения — в обработчиках выше;
            // общий таймаут запроса неприменим к потоковой отправке и скачиванию
            // файлов размером во много гигабайт.
            Timeout = Timeout.InfiniteTimeSpan
        };
        // The header value is Base64 of the UTF-8 bytes of "username:password". For example, user
        // "u" and password "p" give "u:p", which encodes to "dTpw". As a default header it goes
        // with every request, including the first one, so no 401 round trip is needed.
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
            "Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(target.Username + ":" + password)));
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("DralarexBackupper/1.1");
    }

    /// <summary>Нормализованный корневой каталог задания на сервере.</summary>
    public string RemoteRoot => _remoteRoot;

    /// <summary>
    /// Разбирает адрес сервера: допускаются только http и https, учётные данные из адреса
    /// отбрасываются, путь дополняется хвостовым слэшем.
    /// </summary>
    public static Uri ParseBaseUri(string host)
    {
        // Trim tolerates surrounding spaces from pasted input. A value without an http or https
        // scheme, including a bare "host:port" that parses with the host as its scheme, is
        // rejected.
        if (!Uri.TryCreate(host.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            // The first message is for the user and the second goes into the technical details.
            throw new ConfigurationException(
                "Адрес WebDAV должен начинаться с https:// или http://, например https://webdav.yandex.ru.",
                $"Storage.Host = «{host}» не разбирается как абсолютный адрес HTTP.");
        }

        // Учётка в адресе не принимается: пароль должен идти только через Authorization.
        if (!string.IsNullOrEmpty(uri.UserInfo))
            uri = new UriBuilder(uri) { UserName = string.Empty, Password = string.Empty }.Uri;

        // The trailing slash matters because UriFor resolves relative paths against this base.
        // Without it, the last segment would be replaced instead of extended: "/dav" plus "a"
        // resolves to "/a", while "/dav/" plus "a" gives "/dav/a". GetLeftPart(Path) also drops
        // any query or fragment.
        return uri.AbsolutePath.EndsWith('/') ? uri : new Uri(uri.GetLeftPart(UriPartial.Path) + '/');
    }

    /// <summary>Преобразует удалённый путь в абсолютный адрес ресурса на сервере.</summary>
    public Uri UriFor(string remotePath, bool collection = false)
    {
        // Each segment is escaped separately, so '/' stays a separator while spaces, '#', '?' and
        // '%' inside names are percent-encoded. For example, "/Backups/my file#1.zip" becomes
        // "Backups/my%20file%231.zip". Because the result has no leading slash, it is appended to
        // the base path.
        var segments = RemotePath.Normalize(remotePath).Split('/', StringSplitOptions.RemoveEmptyEntries);
        var escaped = string.Join('/', segments.Select(Uri.EscapeDataString));
        // Collections get a trailing slash. The root gives an empty string, which resolves to the
        // base address itself, and that address already ends in '/'.
        if (collection && escaped.Length > 0) escaped += '/';
        return new Uri(_baseUri, escaped);
    }

    /// <summary>
    /// Получает сертификат сервера в режиме приёма любого сертификата — кнопка
    /// «Получить информацию о сертификате» в карточке хранилища. Ошибка подключения
    /// допустима, если сертификат уже передан в обратный вызов.
    /// </summary>
    public static async Task<StorageCertificateInfo?> ProbeCertificateAsync(
        StorageTarget target, string password, ILogger logger, CancellationToken cancellationToken)
    {
        // The target is copied with TrustAnyCertificate forced on, so the handshake completes
        // whatever the certificate chain. When the given logger is not the typed
        // ILogger<WebDavStorageProvider>, the temporary provider's own log entries go to
        // NullLogger.
        await using var provider = new WebDavStorageProvider(
            target with { TrustAnyCertificate = true }, password,
            logger as ILogger<WebDavStorageProvider> ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<WebDavStorageProvider>.Instance);
        try
        {
            // The verification PROPFIND forces a TLS handshake, which invokes ValidateCertificate
            // and fills _serverCertificate. The exception is swallowed only when a certificate was
            // captured; otherwise it propagates to the caller.
            await provider.EnsureVerifiedAsync(cancellationToken);
        }
        catch (BackupManagerException e) when (provider._serverCertificate != null)
        {
            // Сертификат уже получен через обратный вызов; ошибка соединения — нормальный ответ.
            logger.LogDebug("Сертификат {Host} получен, но подключение завершилось ошибкой: {Message}",
                target.Host, e.UserMessage);
        }
        // Null when the server never presented a certificate, for example over plain http.
        return provider._serverCertificate;
    }

    /// <summary>
    /// Проверяет сертификат сервера и запоминает его. Принимается, если цепочка доверена
    /// системе, отпечаток совпадает с зафиксированным в задании или включён приём любого
    /// сертификата (на свой риск). Отпечаток — SHA-256 поверх DER-кодирования.
    /// </summary>
    private bool ValidateCertificate(
        object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        // The certificate is stored before the decision is made, so even a rejected certificate is
        // available to Classify and ProbeCertificateAsync afterwards.
        _serverCertificate = certificate is null ? null : DescribeCertificate(certificate);
        var thumbprint = _serverCertificate?.Thumbprint;

        if (errors == SslPolicyErrors.None)
            return true;

        // A pinned thumbprint is consulted only after system validation has failed, so it matters
        // only for certificates the system does not already accept.
        if (CertificateThumbprint.Matches(_target.TlsCertificateThumbprint, thumbprint))
            return true;

        if (_target.TrustAnyCertificate)
        {
            _logger.LogWarning(
                "Сертификат сервера {Host} принят без проверки: в задании включён приём любого сертификата. Отпечаток {Thumbprint}",
                _target.Host, CertificateThumbprint.ForDisplay(thumbprint));
            return true;
        }

        // Returning false makes the handshake fail with an exception. That exception reaches
        // Classify, which sees this flag and reports a certificate problem instead of a network
        // error.
        _certificateRejected = true;
        _logger.LogError(
            "Сертификат сервера {Host} отклонён: {Errors}. Отпечаток SHA-256: {Thumbprint}",
            _target.Host, errors, CertificateThumbprint.ForDisplay(thumbprint));
        return false;
    }

    internal static StorageCertificateInfo DescribeCertificate(X509Certificate certificate)
    {
        // The SHA-256 is computed over the DER export, so the thumbprint covers exactly the
        // encoded certificate. Convert.ToHexString gives 64 uppercase hex characters.
        var der = certificate.Export(X509ContentType.Cert);
        var cert = new X509Certificate2(der);
        // SelfSigned is decided only by an ordinal comparison of the subject and issuer strings;
        // the signature is not checked.
        return new StorageCertificateInfo
        {
            Thumbprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(der)),
            Subject = cert.Subject,
            Issuer = cert.Issuer,
            ValidFromUtc = cert.NotBefore.ToUniversalTime(),
            ValidToUtc = cert.NotAfter.ToUniversalTime(),
            SelfSigned = string.Equals(cert.Subject, cert.Issuer, StringComparison.Ordinal)
        };
    }

    /// <summary>
    /// Runs three stages in order: connection and login, then the directory, then a write round
    /// trip. Each outcome is appended to steps, and a failure ends the test with a result object
    /// instead of an exception.
    /// </summary>
    public async Task<StorageTestResult> TestConnectionAsync(string remotePath, CancellationToken cancellationToken)
    {
        var steps = new List<StorageTestStep>();
        // The path check sits outside both try blocks, so a path outside the root throws rather
        // than becoming a failed step.
        var target = RemotePath.EnsureInside(_remoteRoot, remotePath, "проверка соединения");

        try
        {
            await EnsureVerifiedAsync(cancellationToken);
            steps.Add(new StorageTestStep("Подключение", true, _baseUri.ToString()));
            steps.Add(new StorageTestStep("Вход", true, $"пользователь «{_target.Username}»"));
        }
        catch (BackupManagerException e)
        {
            _logger.LogWarning(e, "Проверка хранилища {Host}:{Port} не прошла: {Details}",
                _target.Host, _target.Port, e.TechnicalDetails);
            // An authentication failure is recorded under the login step, and any other failure
            // under the connection step. The method then returns at once, so later stages are not
            // attempted.
            steps.Add(new StorageTestStep(e.Category == ErrorCategory.Authentication ? "Вход" : "Подключение",
                false, e.TechnicalDetails));
            return new StorageTestResult { Success = false, Steps = steps, Summary = e.UserMessage, ErrorCategory = e.Category };
        }

        try
        {
            // An existing directory is reported as available; a missing one is created together
            // with any missing parents.
            if (await DirectoryExistsCoreAsync(target, cancellationToken))
                steps.Add(new StorageTestStep("Каталог", true, $"доступен «{target}»"));
            else
            {
                await CreateDirectoriesAsync(target, cancellationToken);
                steps.Add(new StorageTestStep("Каталог", true, $"создан «{target}»"));
            }

            // A GUID in "N" format (32 hex digits) gives each probe file a unique name, so
            // concurrent tests or leftovers from an interrupted test cannot collide.
            var probe = RemotePath.Combine(target, $".bm-test-{Guid.NewGuid():N}.tmp");
            var payload = Encoding.UTF8.GetBytes("BackupManager connection test");
            // The payload is the 29-byte ASCII text, so PutAsync sends a Content-Length of 29.
            await using (var content = new MemoryStream(payload))
                await PutAsync(content, probe, payload.Length, null, cancellationToken);

            // The size is read back before deletion. Deletion happens before the size check, so
            // the probe file is removed even when the sizes disagree.
            var info = await GetFileInfoCoreAsync(probe, cancellationToken);
            await DeleteCoreAsync(probe, cancellationToken);
            // A null info, meaning the server returned 404 or reported a collection, is treated
            // the same as a size mismatch.
            if (info == null || info.SizeBytes != payload.Length)
            {
                steps.Add(new StorageTestStep("Запись", false,
                    $"размер проверочного файла на сервере {info?.SizeBytes.ToString(CultureInfo.InvariantCulture) ?? "неизвестен"} вместо {payload.Length}"));
                return new StorageTestResult
                {
                    Success = false,
                    Steps = steps,
                    Summary = "Сервер принял файл, но его размер не совпал с отправленным.",
                    ErrorCategory = ErrorCategory.StorageFull
                };
            }
            steps.Add(new StorageTestStep("Запись", true, "проверочный файл загружен, проверен и удалён"));
            return new StorageTestResult { Success = true, Steps = steps, Summary = $"Соединение с {_baseUri.Host} успешно, каталог «{target}» доступен для записи." };
        }
        catch (Exception e) when (e is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // A StorageException from EnsureSuccessAsync is kept as is; any other exception,
            // including a timeout not caused by the caller's token, is classified here.
            // Cancellation requested through the caller's token is excluded by the filter and
            // propagates.
            var mapped = e as StorageException ?? Classify(e, "проверка каталога", target);
            steps.Add(new StorageTestStep("Каталог", false, mapped.UserMessage));
            return new StorageTestResult { Success = false, Steps = steps, Summary = mapped.UserMessage, ErrorCategory = mapped.Category };
        }
    }

    public async Task EnsureDirectoryAsync(string remotePath, CancellationToken cancellationToken)
    {
        var target = RemotePath.EnsureInside(_remoteRoot, remotePath, "создание каталога");
        await EnsureVerifiedAsync(cancellationToken);
        try
        {
            // An existing directory costs one PROPFIND and no MKCOL, which makes the method
            // idempotent.
            if (await DirectoryExistsCoreAsync(target, cancellationToken))
                return;
            await CreateDirectoriesAsync(target, cancellationToken);
            _logger.LogInformation("Создан удалённый каталог {Path}", target);
        }
        catch (Exception e) when ((e is not OperationCanceledException || !cancellationToken.IsCancellationRequested) && e is not BackupManagerException)
        {
            // The filter lets BackupManagerException pass through unchanged and lets cancellation
            // through the caller's own token propagate. Everything else, such as
            // HttpRequestException or IOException, becomes a StorageException here.
            throw Classify(e, "создание каталога", target);
        }
    }

    public async Task<IReadOnlyList<RemoteFileInfo>> ListFilesAsync(string remotePath, CancellationToken cancellationToken)
    {
        var target = RemotePath.EnsureInside(_remoteRoot, remotePath, "получение списка файлов");
        await EnsureVerifiedAsync(cancellationToken);
        try
        {
            // Depth 1 returns the directory itself plus its direct children. PropfindAsync adds
            // the trailing slash for depth 1 even though collection is false.
            var entries = await PropfindAsync(target, 1, cancellationToken, collection: false);
            // A missing directory (404) gives an empty list instead of an error.
            if (entries is null)
                return Array.Empty<RemoteFileInfo>();
            // The directory's own entry (IsSelf) and subdirectories are dropped. Files without a
            // parsable length are listed with SizeBytes 0.
            return entries
                .Where(e => !e.IsCollection && !e.IsSelf)
                .Select(e => new RemoteFileInfo
                {
                    Name = e.Name,
                    FullPath = RemotePath.Combine(target, e.Name),
                    SizeBytes = e.Size,
                    ModifiedUtc = e.Modified
                })
                .ToList();
        }
        catch (Exception e) when ((e is not OperationCanceledException || !cancellationToken.IsCancellationRequested) && e is not BackupManagerException)
        {
            throw Classify(e, "получение списка файлов", target);
        }
    }

    public async Task<IReadOnlyList<string>> ListDirectoriesAsync(string remotePath, CancellationToken cancellationToken)
    {
        var target = RemotePath.EnsureInside(_remoteRoot, remotePath, "получение списка каталогов");
        await EnsureVerifiedAsync(cancellationToken);
        try
        {
            var entries = await PropfindAsync(target, 1, cancellationToken, collection: false);
            // Same PROPFIND as ListFilesAsync, but this keeps only collections other than the
            // directory itself and returns their full paths under target.
            return entries?
                .Where(e => e.IsCollection && !e.IsSelf)
                .Select(e => RemotePath.Combine(target, e.Name))
                .ToList() ?? new List<string>();
        }
        catch (Exception e) when ((e is not OperationCanceledException || !cancellationToken.IsCancellationRequested) && e is not BackupManagerException)
        {
            throw Classify(e, "получение списка каталогов", target);
        }
    }

    public async Task<StorageCapacity?> GetCapacityAsync(string remotePath, CancellationToken cancellationToken)
    {
        var target = RemotePath.EnsureInside(_remoteRoot, remotePath, "замер места");
        await EnsureVerifiedAsync(cancellationToken);

        // PROPFIND Depth:0 с квотой: не все серверы отдают свойства
        // quota-available-bytes/quota-used-bytes, поэтому промах — не ошибка.
        using var request = new HttpRequestMessage(new HttpMethod("PROPFIND"), UriFor(target, collection: true));
        // Depth 0 asks only about the directory itself, not its children.
        request.Headers.Add("Depth", "0");
        request.Content = new StringContent(
            "<?xml version=\"1.0\" encoding=\"utf-8\"?><D:propfind xmlns:D=\"DAV:\"><D:prop>" +
            "<D:quota-available-bytes/><D:quota-used-bytes/></D:prop></D:propfind>",
            Encoding.UTF8, "application/xml");

        using var response = await _http.SendAsync(request, cancellationToken);
        // Иной ответ, чем 207, или 207 без свойств квоты — не ошибка: свободное место
        // тогда просто неизвестно.
        if (response.StatusCode != HttpStatusCode.MultiStatus)
            return null;

        var xml = XDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        // Takes the first matching element anywhere in the reply. A missing, non-numeric or
        // negative value counts as absent.
        long? Find(string name)
        {
            var text = xml.Descendants(Dav + name).FirstOrDefault()?.Value;
            return long.TryParse(text, out var v) && v >= 0 ? v : null;
        }

        var available = Find("quota-available-bytes");
        var used = Find("quota-used-bytes");
        // Both values are required. For example, used 300 and available 700 give a total of 1000
        // with 700 free; if either is missing, capacity is reported as unknown (null).
        return available is null || used is null
            ? null
            : new StorageCapacity(used.Value + available.Value, available.Value, "webdav-quota");
    }

    public async Task<RemoteFileInfo?> GetFileInfoAsync(string remotePath, CancellationToken cancellationToken)
    {
        var target = RemotePath.EnsureInside(_remoteRoot, remotePath, "получение сведений о файле");
        await EnsureVerifiedAsync(cancellationToken);
        try
        {
            // Returns null both for a missing path and for a path that is a directory.
            return await GetFileInfoCoreAsync(target, cancellationToken);
        }
        catch (Exception e) when ((e is not OperationCanceledException || !cancellationToken.IsCancellationRequested) && e is not BackupManagerException)
        {
            throw Classify(e, "получение сведений о файле", target);
        }
    }

    public async Task UploadAsync(Stream source, string remotePath, long? expectedLength,
        IProgress<TransferProgress>? progress, CancellationToken cancellationToken)
    {
        var target = RemotePath.EnsureInside(_remoteRoot, remotePath, "загрузка файла");
        await EnsureVerifiedAsync(cancellationToken);
        // An explicit expectedLength wins. Otherwise a seekable source gives its remaining bytes,
        // for example Length 1000 at Position 200 gives 800. A non-seekable source without an
        // expected length gives 0, which PutAsync treats as unknown.
        var total = expectedLength ?? (source.CanSeek ? source.Length - source.Position : 0);
        try
        {
            await PutAsync(source, target, total, progress, cancellationToken);
        }
        catch (Exception e) when ((e is not OperationCanceledException || !cancellationToken.IsCancellationRequested) && e is not BackupManagerException)
        {
            throw Classify(e, "загрузка файла", target);
        }
    }

    public async Task DownloadAsync(string remotePath, Stream destination, IProgress<TransferProgress>? progress,
        CancellationToken cancellationToken)
    {
        var target = RemotePath.EnsureInside(_remoteRoot, remotePath, "скачивание файла");
        await EnsureVerifiedAsync(cancellationToken);
        try
        {
            // With ResponseHeadersRead the body is not buffered in memory. The status is checked
            // before any body bytes are read, so an error page is never written to destination.
            using var response = await _http.GetAsync(UriFor(target), HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            await EnsureSuccessAsync(response, "скачивание файла", target, cancellationToken);
            // Without a Content-Length header, total is 0 and progress reports an unknown size.
            var total = response.Content.Headers.ContentLength ?? 0;
            await using var body = await response.Content.ReadAsStreamAsync(cancellationToken);
            // CopyAsync flushes destination but does not dispose it; the caller keeps ownership of
            // that stream.
            await CopyAsync(body, destination, total, progress, cancellationToken);
        }
        catch (Exception e) when ((e is not OperationCanceledException || !cancellationToken.IsCancellationRequested) && e is not BackupManagerException)
        {
            throw Classify(e, "скачивание файла", target);
        }
    }

    public async Task RenameAsync(string fromRemotePath, string toRemotePath, CancellationToken cancellationToken)
    {
        var from = RemotePath.EnsureInside(_remoteRoot, fromRemotePath, "переименование файла");
        var to = RemotePath.EnsureInside(_remoteRoot, toRemotePath, "переименование файла");
        await EnsureVerifiedAsync(cancellationToken);
        try
        {
            // MOVE takes the new location from an absolute Destination URI built against the same
            // base address. Overwrite "T" makes the server replace an existing target instead of
            // refusing the move.
            using var request = new HttpRequestMessage(new HttpMethod("MOVE"), UriFor(from));
            request.Headers.TryAddWithoutValidation("Destination", UriFor(to).AbsoluteUri);
            request.Headers.TryAddWithoutValidation("Overwrite", "T");
            using var response = await _http.SendAsync(request, cancellationToken);
            await EnsureSuccessAsync(response, "переименование файла", from + " → " + to, cancellationToken);
        }
        catch (Exception e) when ((e is not OperationCanceledException || !cancellationToken.IsCancellationRequested) && e is not BackupManagerException)
        {
            throw Classify(e, "переименование файла", from + " → " + to);
        }
    }

    public async Task DeleteFileAsync(string remotePath, CancellationToken cancellationToken)
    {
        var target = RemotePath.EnsureInside(_remoteRoot, remotePath, "удаление файла");
        await EnsureVerifiedAsync(cancellationToken);
        try
        {
            // A 404 is not ignored here: EnsureSuccessAsync turns it into a StorageException.
            await DeleteCoreAsync(target, cancellationToken);
            _logger.LogInformation("Удалён удалённый файл {Path}", target);
        }
        catch (Exception e) when ((e is not OperationCanceledException || !cancellationToken.IsCancellationRequested) && e is not BackupManagerException)
        {
            throw Classify(e, "удаление файла", target);
        }
    }

    public async Task<bool> DirectoryExistsAsync(string remotePath, CancellationToken cancellationToken)
    {
        var target = RemotePath.EnsureInside(_remoteRoot, remotePath, "проверка каталога");
        await EnsureVerifiedAsync(cancellationToken);
        try
        {
            // True only when the path exists and is a collection; a file at that path gives false.
            return await DirectoryExistsCoreAsync(target, cancellationToken);
        }
        catch (Exception e) when ((e is not OperationCanceledException || !cancellationToken.IsCancellationRequested) && e is not BackupManagerException)
        {
            throw Classify(e, "проверка каталога", target);
        }
    }

    /// <summary>
    /// Проверяет доступ к серверу один раз: запрос PROPFIND Depth:0 к корню. Ошибка
    /// аутентификации поднимается здесь, а не в повторном запросе другой операции.
    /// </summary>
    private async Task EnsureVerifiedAsync(CancellationToken cancellationToken)
    {
        // Because every public operation calls this method first, this check is where use after
        // disposal is rejected.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_verified) return;

        try
        {
            // The request goes to the base address, not the job root, so it tests reachability and
            // credentials independently of the job's directories.
            using var request = new HttpRequestMessage(new HttpMethod("PROPFIND"), _baseUri);
            request.Headers.TryAddWithoutValidation("Depth", "0");
            request.Content = new StringContent(PropfindBody, Encoding.UTF8, "application/xml");
            using var response = await _http.SendAsync(request, cancellationToken);
            // A 401 or 403 becomes an authentication StorageException here, at the first
            // operation, rather than surfacing inside a later request.
            await EnsureSuccessAsync(response, "подключение", "/", cancellationToken);
            // Set only after success, so a failed check is repeated on the next call.
            _verified = true;
            _logger.LogDebug("Установлено соединение с {Uri} под пользователем {User}", _baseUri, _target.Username);
        }
        catch (Exception e) when ((e is not OperationCanceledException || !cancellationToken.IsCancellationRequested) && e is not BackupManagerException)
        {
            throw Classify(e, "подключение", "/");
        }
    }

    private async Task<bool> DirectoryExistsCoreAsync(string path, CancellationToken cancellationToken)
    {
        // Depth 0 with a trailing slash asks about the directory itself. A 404 gives null, which
        // yields false.
        var entries = await PropfindAsync(path, 0, cancellationToken, collection: true);
        return entries is not null && entries.Any(e => e.IsCollection);
    }

    /// <summary>Сведения о файле по PROPFIND глубины ноль; для отсутствующего файла или каталога — null.</summary>
    private async Task<RemoteFileInfo?> GetFileInfoCoreAsync(string path, CancellationToken cancellationToken)
    {
        // Name and FullPath come from the requested path, not from the href in the reply.
        var entries = await PropfindAsync(path, 0, cancellationToken, collection: false);
        var entry = entries?.FirstOrDefault(e => !e.IsCollection);
        return entry is null
            ? null
            : new RemoteFileInfo
            {
                Name = RemotePath.GetFileName(path),
                FullPath = path,
                SizeBytes = entry.Size,
                ModifiedUtc = entry.Modified
            };
    }

    /// <summary>
    /// Создаёт каталог вместе с недостающими родительскими, по одному сегменту за запрос.
    /// </summary>
    private async Task CreateDirectoriesAsync(string path, CancellationToken cancellationToken)
    {
        // Builds prefixes from the base root downward, one MKCOL each. For example, "/a/b/c" sends
        // MKCOL for "/a/", then "/a/b/", then "/a/b/c/". This includes levels above the job root.
        var current = "/";
        foreach (var segment in RemotePath.Normalize(path).Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            current = RemotePath.Combine(current, segment);
            using var request = new HttpRequestMessage(new HttpMethod("MKCOL"), UriFor(current, collection: true));
            using var response = await _http.SendAsync(request, cancellationToken);
            // MKCOL on an existing resource answers 405, which is treated as "already there".
            // Other failures, such as 409 for a missing parent, go through EnsureSuccessAsync.
            if (response.StatusCode == HttpStatusCode.MethodNotAllowed)
                continue; // каталог уже есть
            await EnsureSuccessAsync(response, "создание каталога", current, cancellationToken);
        }
    }

    private async Task PutAsync(Stream source, string path, long total, IProgress<TransferProgress>? progress, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Put, UriFor(path));
        // The wrapper reports progress as HttpClient reads the body in 1 MiB chunks. Disposing the
        // request disposes the content and the wrapper, but the wrapper does not dispose source.
        var content = new StreamContent(new ProgressStream(source, total, progress), CopyBufferSize);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

        // Длина объявляется, только если она известна; иначе тело уходит без Content-Length.
        if (total > 0)
            content.Headers.ContentLength = total;

        request.Content = content;
        // Only the status of the PUT reply is needed, so its body is not buffered.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        await EnsureSuccessAsync(response, "загрузка файла", path, cancellationToken);
    }

    private async Task DeleteCoreAsync(string path, CancellationToken cancellationToken)
    {
        using var response = await _http.DeleteAsync(UriFor(path), cancellationToken);
        await EnsureSuccessAsync(response, "удаление файла", path, cancellationToken);
    }

    /// <summary>Выполняет PROPFIND; возвращает null, если ресурса нет (404).</summary>
    private async Task<List<DavEntry>?> PropfindAsync(string path, int depth, CancellationToken cancellationToken, bool collection = false)
    {
        // A trailing slash is added when a collection is expected or when listing at depth 1.
        var uri = UriFor(path, collection || depth == 1);
        using var request = new HttpRequestMessage(new HttpMethod("PROPFIND"), uri);
        request.Headers.TryAddWithoutValidation("Depth", depth.ToString(CultureInfo.InvariantCulture));
        request.Content = new StringContent(PropfindBody, Encoding.UTF8, "application/xml");

        using var response = await _http.SendAsync(request, cancellationToken);
        // 404 is checked before EnsureSuccessAsync so that a missing path returns null instead of
        // throwing.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        await EnsureSuccessAsync(response, "чтение свойств", path, cancellationToken);

        var xml = await response.Content.ReadAsStringAsync(cancellationToken);
        // The requested URI is passed so each entry can be marked IsSelf.
        return ParseMultistatus(xml, uri);
    }

    /// <summary>Разбирает ответ multistatus в список записей.</summary>
    public static List<DavEntry> ParseMultistatus(string xml, Uri requested)
    {
        var document = XDocument.Parse(xml);
        // The requested path is unescaped and trimmed the same way as each href, so the two
        // compare equal regardless of percent-encoding or a trailing slash.
        var requestedPath = TrimSlash(Uri.UnescapeDataString(requested.AbsolutePath));
        var result = new List<DavEntry>();

        // Descendants finds every response element at any depth.
        foreach (var response in document.Descendants(Dav + "response"))
        {
            // A response without an href yields an empty path and an empty name.
            var hrefText = response.Element(Dav + "href")?.Value.Trim() ?? string.Empty;
            // href бывает как абсолютным адресом, так и путём; сравнивается только путь.
            var entryPath = TrimSlash(Uri.UnescapeDataString(
                Uri.TryCreate(hrefText, UriKind.Absolute, out var hrefUri) ? hrefUri.AbsolutePath : hrefText));
            // Only the first prop element in document order is read. When a server splits
            // properties across several propstat blocks, later ones are ignored.
            var propstat = response.Descendants(Dav + "prop").FirstOrDefault();
            // An entry counts as a collection when resourcetype contains a collection child; files
            // have an empty resourcetype.
            var isCollection = propstat?.Element(Dav + "resourcetype")?.Element(Dav + "collection") is not null;
            var lengthText = propstat?.Element(Dav + "getcontentlength")?.Value;
            var modifiedText = propstat?.Element(Dav + "getlastmodified")?.Value;

            result.Add(new DavEntry
            {
                Name = entryPath.Contains('/') ? entryPath[(entryPath.LastIndexOf('/') + 1)..] : entryPath,
                IsCollection = isCollection,
                IsSelf = string.Equals(entryPath, requestedPath, StringComparison.Ordinal),
                Size = long.TryParse(lengthText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var size) ? size : 0,
                Modified = ParseModified(modifiedText)
            });
        }
        return result;
    }

    /// <summary>
    /// For example, "/dav/x/" becomes "/dav/x".
    /// </summary>
    private static string TrimSlash(string path)
    {
        // Корень "/" остаётся как есть, у остальных путей снимается хвостовой слэш.
        return path.Length <= 1 ? path : path.TrimEnd('/');
    }

    /// <summary>
    /// Разбор даты из WebDAV: сначала формат RFC 1123, затем обычный синтаксический
    /// разбор — для ISO-8601 и иных форм. Пустое и непонятное значение — <c>null</c>.
    /// </summary>
    private static DateTimeOffset? ParseModified(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        text = text.Trim();

        // "R" is the invariant RFC 1123 pattern "ddd, dd MMM yyyy HH:mm:ss GMT" that WebDAV uses
        // for getlastmodified.
        if (DateTimeOffset.TryParseExact(text, "R", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var rfc))
            return rfc;

        // With AssumeUniversal, a value without an offset is read as UTC; with AdjustToUniversal,
        // the result is normalized to offset zero.
        if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var any))
            return any;

        // An unreadable date gives null rather than an exception, so one bad property does not
        // fail a whole listing.
        return null;
    }

    private async Task EnsureSuccessAsync(HttpResponseMessage response, string operation, string path, CancellationToken cancellationToken)
    {
        // Any 2xx status returns, including 207 Multi-Status.
        if (response.IsSuccessStatusCode)
            return;

        // The body is read only for diagnostics and cut to 300 characters plus an ellipsis. If
        // reading fails, the error is ignored, except for cancellation.
        var body = string.Empty;
        try
        {
            body = (await response.Content.ReadAsStringAsync(cancellationToken)).Trim();
            if (body.Length > 300) body = body[..300] + "…";
        }
        catch (Exception e) when (e is not OperationCanceledException) { /* тело не обязательно */ }

        var technical = $"Операция «{operation}», путь «{path}», сервер {_baseUri}, пользователь «{_target.Username}». Ответ сервера: {(int)response.StatusCode} {response.ReasonPhrase} {body}".Trim();
        // This method always throws once the status is not 2xx. 401 and 403 map to Authentication,
        // with an app-password hint added for one public service's host. 404, 507 and 409 map to
        // StorageFull, any status of 500 or above to Network, and everything else, for example
        // 412, to StorageFull with a generic message.
        throw response.StatusCode switch
        {
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => new StorageException(ErrorCategory.Authentication,
                $"Сервер {_baseUri.Host} отклонил вход пользователя «{_target.Username}»: проверьте имя и пароль. "
                + (_baseUri.Host.Contains("yandex", StringComparison.OrdinalIgnoreCase)
                    ? "Для Яндекс.Диска нужен пароль приложения из настроек Яндекс ID, а не пароль от почты. "
                    : string.Empty)
                + $"Ответ сервера: {(int)response.StatusCode} {response.ReasonPhrase}", technical),
            HttpStatusCode.NotFound => new StorageException(ErrorCategory.StorageFull,
                $"Сервер сообщил, что путь «{path}» не найден.", technical),
            HttpStatusCode.InsufficientStorage => new StorageException(ErrorCategory.StorageFull,
                "На сервере недостаточно места для резервной копии.", technical),
            HttpStatusCode.Conflict => new StorageException(ErrorCategory.StorageFull,
                $"Сервер отказал: родительский каталог для «{path}» отсутствует.", technical),
            _ when (int)response.StatusCode >= 500 => new StorageException(ErrorCategory.Network,
                $"Сервер {_baseUri.Host} ответил ошибкой {(int)response.StatusCode} {response.ReasonPhrase}: возможно, он перегружен или временно недоступен.", technical),
            _ => new StorageException(ErrorCategory.StorageFull,
                $"Сервер {_baseUri.Host} вернул ошибку {(int)response.StatusCode} {response.ReasonPhrase}.", technical)
        };
    }

    private StorageException Classify(Exception ex, string operation, string path)
    {
        var technical = $"Операция «{operation}», путь «{path}», сервер {_baseUri}, пользователь «{_target.Username}»";
        // A rejected certificate takes precedence over the exception type, because the TLS failure
        // usually arrives wrapped in a generic connection exception.
        if (_certificateRejected)
        {
            var thumbprint = _serverCertificate is null ? "получить не удалось" : CertificateThumbprint.ForDisplay(_serverCertificate.Thumbprint);
            return new StorageException(ErrorCategory.Configuration,
                $"Сервер предъявил сертификат, которому программа не доверяет. Отпечаток SHA-256: {thumbprint}. "
                + "Если это ваш сервер, нажмите в настройках задания «Доверять сертификату сервера».",
                $"{technical}. Сертификат отклонён при проверке TLS. {ex.GetType().Name}: {ex.Message}", ex);
        }

        // Order matters because TaskCanceledException is checked first. It reaches this switch
        // only when the caller's token was not cancelled (the callers' filters ensure this), so it
        // is reported as a timeout rather than a cancellation.
        return ex switch
        {
            TaskCanceledException or TimeoutException => new StorageException(ErrorCategory.Timeout,
                $"Сервер {_baseUri.Host} не ответил в отведённое время.", $"{technical}. {ex.GetType().Name}: {ex.Message}", ex),
            HttpRequestException e => new StorageException(ErrorCategory.Network,
                $"Не удалось подключиться к {_baseUri.Host}: проверьте адрес и доступность сети. {e.Message}",
                $"{technical}. HttpRequestException ({e.HttpRequestError}): {e.Message} {e.InnerException?.Message}", ex),
            IOException io => new StorageException(ErrorCategory.Network,
                "Соединение с сервером прервано во время передачи данных.", $"{technical}. {io.GetType().Name}: {io.Message}", ex),
            _ => new StorageException(ErrorCategory.Unknown,
                "При работе с хранилищем произошла непредвиденная ошибка.", $"{technical}. {ex.GetType().Name}: {ex.Message}", ex)
        };
    }

    private static async Task CopyAsync(Stream source, Stream destination, long total, IProgress<TransferProgress>? progress, CancellationToken cancellationToken)
    {
        var buffer = new byte[CopyBufferSize];
        long copied = 0;
        int read;
        // The loop ends when ReadAsync returns 0. Progress is reported after each write: if every
        // read fills the buffer, a 2.5 MiB body reports 1 MiB, 2 MiB and then 2.5 MiB.
        while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            copied += read;
            progress?.Report(new TransferProgress(copied, total));
        }
        // The flush pushes buffered data through once the body ends; destination stays open.
        await destination.FlushAsync(cancellationToken);
    }

    public ValueTask DisposeAsync()
    {
        // Repeated calls do nothing. Disposal is synchronous, so an already completed ValueTask is
        // returned.
        if (!_disposed)
        {
            _disposed = true;
            _http.Dispose();
        }
        return ValueTask.CompletedTask;
    }

    /// <summary>Одна запись multistatus: имя относительно родительского каталога, тип и свойства.</summary>
    public sealed class DavEntry
    {
        /// <summary>
        /// The last path segment of the href, unescaped. It is empty when the href is the server
        /// root or missing.
        /// </summary>
        public required string Name { get; init; }
        public bool IsCollection { get; init; }
        /// <summary>
        /// True when this entry's path equals the requested path, which is how the listing methods
        /// drop the directory's own entry.
        /// </summary>
        public bool IsSelf { get; init; }
        public long Size { get; init; }
        public DateTimeOffset? Modified { get; init; }
    }

    /// <summary>Поток-обёртка только для чтения с отчётом о прогрессе.</summary>
    private sealed class ProgressStream : Stream
    {
        private readonly Stream _inner;
        private readonly long _total;
        private readonly IProgress<TransferProgress>? _progress;
        /// <summary>
        /// A running count of bytes read so far, reported together with the total passed in at
        /// construction.
        /// </summary>
        private long _read;

        public ProgressStream(Stream inner, long total, IProgress<TransferProgress>? progress)
        { _inner = inner; _total = total; _progress = progress; }

        public override bool CanRead => true;
        /// <summary>
        /// Because CanSeek is false, StreamContent cannot compute a length from this stream.
        /// Content-Length is therefore sent only when PutAsync sets it explicitly.
        /// </summary>
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => _inner.Length;
        public override long Position { get => _inner.Position; set => throw new NotSupportedException(); }
        /// <summary>
        /// Both the synchronous and asynchronous read paths report progress, whichever one
        /// HttpClient uses.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            var read = _inner.Read(buffer, offset, count);
            Report(read);
            return read;
        }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            var read = await _inner.ReadAsync(buffer, cancellationToken);
            Report(read);
            return read;
        }

        private void Report(int read)
        {
            // The final zero-byte read at end of stream is not reported, so the last report
            // carries the full byte count.
            if (read <= 0) return;
            _read += read;
            _progress?.Report(new TransferProgress(_read, _total));
        }

        /// <summary>
        /// Flush does nothing because the stream is read-only.
        /// </summary>
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
