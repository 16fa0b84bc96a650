/*
 * Keeps one RSA key per machine in the secret store and uses it to sign reports, storage usage
 * records and job state, to open values sealed to it, and to ask the hub for a confirmation
 * through the reports folder. Every public method goes through GetOrCreateKeyAsync, which, under a
 * lock, loads the stored PKCS#8 key or creates and saves a new one; each caller disposes the
 * instance it receives. PrepareAsync reads the confirmation file named after the machine and its
 * public key. It uploads a signed request when that confirmation is missing, was issued to another
 * key, or is close to expiry.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BackupManager.Application.Serialization;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Model;
using BackupManager.Core.Security;
using BackupManager.Core.Storage;
using Microsoft.Extensions.Logging;

namespace BackupManager.Application.Reporting;

/// <summary>
/// Паспорт машины: ключ, которым машина подписывает отчёты и прочие записи для центра.
/// </summary>
/// <remarks>
/// Паспорт = RSA-ключ. Машина сама создаёт ключ: приватная половина остаётся здесь, публичная
/// уходит в центр вместе с именем машины. Подтверждение годно, только пока выдано этому же ключу.
/// </remarks>
public sealed class MachineIdentityService
{
    /// <summary>
    /// Secret store entry that holds the private key as base64-encoded PKCS#8.
    /// </summary>
    public const string PrivateKeySecretId = "reporting.machine.key";
    /// <summary>
    /// A confirmation is renewed once 30 days or less remain before it expires.
    /// </summary>
    private static readonly TimeSpan RenewBefore = TimeSpan.FromDays(30);
    private readonly ISecretStore _secrets;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<MachineIdentityService> _logger;
    /// <summary>
    /// Single permit, so only one caller at a time reads or writes the stored key.
    /// </summary>
    private readonly SemaphoreSlim _keyLock = new(1, 1);

    /// <summary>
    /// Used both in the confirmation file name and in the request, so changing it points the lookup
    /// at a different file.
    /// </summary>
    public string MachineName { get; init; } = Environment.MachineName;

    public MachineIdentityService(ISecretStore secrets, TimeProvider timeProvider, ILogger<MachineIdentityService> logger)
    {
        _secrets = secrets;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <summary>
    /// Проверяет подтверждение в папке отчётов и, если его нет, оно выдано другому ключу или скоро
    /// истекает, кладёт туда подписанную заявку.
    /// </summary>
    public async Task PrepareAsync(
        IStorageProvider provider,
        string reportsFolder,
        string clientName,
        string appVersion,
        CancellationToken cancellationToken)
    {
        // Any failure except cancellation is logged and swallowed, so a failed preparation never
        // stops the caller.
        try
        {
            using var key = await GetOrCreateKeyAsync(cancellationToken);
            var publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

            // Looks for the confirmation issued to this exact public key; after the key changes,
            // the old file is not found.
            var current = await ReadIdentityAsync(provider, reportsFolder, publicKey, cancellationToken);
            if (IsUsable(current, publicKey))
            {
                return;
            }

            // Reached only when the confirmation is absent, issued to another key, or expiring
            // within RenewBefore.
            await SendRequestAsync(provider, reportsFolder, key, publicKey, clientName, appVersion, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception,
                "Не удалось подготовить паспорт машины для подписи отчётов");
        }
    }

    /// <summary>
    /// Метка ключа машины. Если ключ получить не удалось, метка не предъявляется.
    /// </summary>
    public async Task<string?> GetKeyTagAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Each call gets its own RSA instance and disposes it here.
            using var key = await GetOrCreateKeyAsync(cancellationToken);
            return ClientIdentity.KeyTag(Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception,
                "Ключ машины не прочитан: запрет машины проверяется только по имени");
            return null;
        }
    }

    /// <summary>
    /// Unlike GetKeyTagAsync and SignAsync, key errors are not caught here and reach the caller.
    /// </summary>
    public async Task<string> GetPublicKeyAsync(CancellationToken cancellationToken)
    {
        using var key = await GetOrCreateKeyAsync(cancellationToken);
        return Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
    }

    public async Task<BackupReport> SignAsync(BackupReport report, CancellationToken cancellationToken)
    {
        try
        {
            using var key = await GetOrCreateKeyAsync(cancellationToken);
            // The report is signed first, and SignJobs then works on that signed copy, so both
            // signatures come from the same key.
            return ClientIdentitySignature.SignJobs(ClientIdentitySignature.SignReport(report, key), key);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Отчёт уходит неподписанным.
            _logger.LogWarning(exception,
                "Отчёт не подписан: ключ машины прочитать не удалось");
            // The original report is returned unchanged, so sending it does not depend on the key
            // being readable.
            return report;
        }
    }

    /// <summary>
    /// Подписывает запись об использовании хранилища ключом машины.
    /// </summary>
    public async Task<StorageUsageReport> SignStorageUsageAsync(
        StorageUsageReport usage,
        CancellationToken cancellationToken)
    {
        // Key errors propagate here rather than falling back to an unsigned record.
        using var key = await GetOrCreateKeyAsync(cancellationToken);
        return ClientIdentitySignature.SignStorageUsage(usage, key);
    }

    /// <summary>
    /// Открывает запертое на ключ машины значение.
    /// </summary>
    public async Task<string> OpenSealedAsync(string sealedValue, string context, CancellationToken cancellationToken)
    {
        using var key = await GetOrCreateKeyAsync(cancellationToken);
        // The same context value must be given to open what was sealed with it.
        return MachineSecretBox.Open(sealedValue, key, context);
    }

    /// <summary>
    /// Подписывает состав задач для центра. Ключ берётся тот же, что у паспорта и записей
    /// использования.
    /// </summary>
    public async Task<MachineJobsStateFile> SignJobsStateAsync(string payloadJson, CancellationToken cancellationToken)
    {
        using var key = await GetOrCreateKeyAsync(cancellationToken);
        return ManagedJobsSignature.SignState(payloadJson, key);
    }

    private bool IsUsable(ClientIdentity? identity, string publicKey)
    {
        if (identity is null)
        {
            return false;
        }

        if (!string.Equals(identity.PublicKey, publicKey, StringComparison.Ordinal))
        {
            // Подтверждение выдано другому ключу.
            return false;
        }

        // Strictly greater: 31 days left passes, 30 days or less makes the confirmation unusable
        // and triggers a new request.
        return identity.ExpiresAtUtc - _timeProvider.GetUtcNow() > RenewBefore;
    }

    /// <summary>
    /// Returns a fresh RSA object on every call; the caller owns it and must dispose it.
    /// </summary>
    private async Task<RSA> GetOrCreateKeyAsync(CancellationToken cancellationToken)
    {
        // Параллельные вызовы обязаны сослаться на один и тот же ключ: без замка два
        // одновременных создания записали бы разные ключи.
        await _keyLock.WaitAsync(cancellationToken);
        try
        {
            return await GetOrCreateKeyLockedAsync(cancellationToken);
        }
        finally
        {
            _keyLock.Release();
        }
    }

    private async Task<RSA> GetOrCreateKeyLockedAsync(CancellationToken cancellationToken)
    {
        var stored = await _secrets.GetAsync(PrivateKeySecretId, cancellationToken);
        // A 2048-bit key is generated up front; when an import succeeds, its contents replace this
        // generated key.
        var key = RSA.Create(2048);
        // A missing, empty or whitespace-only stored value falls through to saving the freshly
        // generated key.
        if (!string.IsNullOrWhiteSpace(stored))
        {
            try
            {
                key.ImportPkcs8PrivateKey(Convert.FromBase64String(stored), out _);
                return key;
            }
            catch (Exception exception) when (exception is FormatException or CryptographicException)
            {
                // Сохранённый ключ повреждён или в чужом формате: создаётся и сохраняется новый.
                _logger.LogWarning(exception, "Ключ машины прочитать не удалось, создаётся новый");
                // The object that failed to import is thrown away, so no partially loaded key is
                // saved.
                key.Dispose();
                key = RSA.Create(2048);
            }
        }

        // Reached for a missing or unreadable stored key; overwriting the entry makes later calls
        // import this same key.
        await _secrets.SetAsync(PrivateKeySecretId, Convert.ToBase64String(key.ExportPkcs8PrivateKey()), cancellationToken);
        _logger.LogInformation("Создан ключ машины для подписи отчётов");
        return key;
    }

    private async Task<ClientIdentity?> ReadIdentityAsync(
        IStorageProvider provider,
        string folder,
        string publicKey,
        CancellationToken cancellationToken)
    {
        var path = RemotePath.Combine(folder, ClientIdentity.FileNameFor(MachineName, publicKey, ".identity.json"));
        // A missing file yields null, which IsUsable treats as needing a request.
        if (await provider.GetFileInfoAsync(path, cancellationToken) is null)
        {
            return null;
        }

        using var buffer = new MemoryStream();
        await provider.DownloadAsync(path, buffer, cancellationToken: cancellationToken);
        // A parse failure here surfaces in PrepareAsync, where it is logged and no request is
        // sent.
        return BackupJson.Deserialize<ClientIdentity>(Encoding.UTF8.GetString(buffer.ToArray()));
    }

    private async Task SendRequestAsync(
        IStorageProvider provider,
        string folder,
        RSA key,
        string publicKey,
        string clientName,
        string appVersion,
        CancellationToken cancellationToken)
    {
        // The request is signed by the same key whose public half it carries.
        var request = ClientIdentitySignature.SignRequest(new ClientIdentityRequest
        {
            ClientName = clientName,
            MachineName = MachineName,
            PublicKey = publicKey,
            CreatedAtUtc = _timeProvider.GetUtcNow(),
            AppVersion = appVersion
        }, key);

        var bytes = Encoding.UTF8.GetBytes(BackupJson.Serialize(request));
        var path = RemotePath.Combine(folder, request.BuildFileName());
        using var source = new MemoryStream(bytes);
        // The byte length is passed explicitly and matches the buffer being uploaded.
        await provider.UploadAsync(source, path, bytes.Length, cancellationToken: cancellationToken);

        _logger.LogInformation(
            "Заявка на паспорт машины положена в папку отчётов: {Path}. Центр выдаст паспорт при ближайшем опросе, вручную делать ничего не нужно",
            path);
    }
}
