/*
 * Lets the job editor check a storage target before it is saved: a connection test, a probe of the
 * server key or certificate, and folder browsing and creation. The job-id overloads load the
 * stored job through RequireJobAsync and pass its primary Storage to the target-based method, so
 * both paths produce the same result. A connection failure raised as BackupManagerException comes
 * back as a StorageCheckResult with a reason. A missing certificate is thrown as a
 * ConfigurationException.
 */
using BackupManager.Core.Errors;
using BackupManager.Core.Ipc;
using BackupManager.Core.Model;
using BackupManager.Infrastructure.Storage;

namespace BackupManager.Service;

/// <summary>Проверка хранилищ, их сертификаты и папки — для редактора заданий.</summary>
public sealed partial class BackupManagerService
{
    public async Task<StorageCheckResult> TestStorageAsync(Guid jobId, CancellationToken cancellationToken)
    {
        var job = await RequireJobAsync(jobId, cancellationToken);
        return await TestStorageTargetAsync(job.Storage, cancellationToken);
    }

    /// <summary>Проверка подключения по шагам; сбой подключения — тоже ответ с причиной, а не исключение.</summary>
    public async Task<StorageCheckResult> TestStorageTargetAsync(StorageTarget storage, CancellationToken cancellationToken)
    {
        try
        {
            // The provider is disposed asynchronously when the try block ends, on success or
            // failure. A BackupManagerException from creating the provider or from the test lands
            // in the catch below.
            await using var provider = await storages.CreateAsync(storage, cancellationToken);
            var result = await provider.TestConnectionAsync(storage.RemoteRootPath, cancellationToken);
            // Each step becomes one line: a tick or a cross, then its name and details. For
            // example, a passed step named Login with details OK gives "✔ Login: OK".
            return new StorageCheckResult
            {
                Success = result.Success,
                Summary = result.Summary,
                Steps = result.Steps.Select(s => $"{(s.Success ? "✔" : "✖")} {s.Name}: {s.Details}").ToList(),
            };
        }
        catch (BackupManagerException ex)
        {
            // Success is not set here. The single step names the target through Describe, so the
            // editor shows which storage failed.
            return new StorageCheckResult { Summary = ex.UserMessage, Steps = [$"✖ Подключение к {storage.Describe()}: {ex.UserMessage}"] };
        }
    }

    public async Task<StorageCertificateInfo> GetStorageCertificateAsync(Guid jobId, CancellationToken cancellationToken)
    {
        var job = await RequireJobAsync(jobId, cancellationToken);
        return await ProbeStorageCertificateAsync(job.Storage, cancellationToken);
    }

    /// <summary>Ключ SFTP-сервера или сертификат WebDAV/FTPS — чтобы пользователь сверил и закрепил его.</summary>
    public async Task<StorageCertificateInfo> ProbeStorageCertificateAsync(StorageTarget storage, CancellationToken cancellationToken)
    {
        // A missing secret becomes an empty password rather than null, so every probe receives a
        // string.
        var password = await secrets.GetAsync(storage.PasswordSecretId, cancellationToken) ?? string.Empty;
        var logger = loggerFactory.CreateLogger("BackupManager.Service.CertificateProbe");
        // Only SFTP, WebDAV and the two FTPS kinds have a probe. Any other kind, such as plain
        // Ftp, yields null and so reaches the exception below.
        var certificate = storage.Kind switch
        {
            StorageKind.Sftp => await SftpStorageProvider.ProbeHostKeyAsync(storage, password, logger, cancellationToken),
            StorageKind.WebDav => await WebDavStorageProvider.ProbeCertificateAsync(storage, password, logger, cancellationToken),
            StorageKind.Ftps or StorageKind.FtpsExplicit => await FtpStorageProvider.ProbeCertificateAsync(storage, password, logger, cancellationToken),
            _ => null,
        };
        // A probe that returns null is treated the same as an unsupported kind.
        return certificate ?? throw new ConfigurationException(
            $"Сервер {storage.Describe()} не предъявляет сертификата: проверять нечего.",
            $"Нет сертификата для хранилища вида {storage.Kind}.");
    }

    /// <summary>
    /// A null path starts the listing at the target's RemoteRootPath.
    /// </summary>
    public Task<StorageFolderListing> ListStorageFoldersAsync(StorageTarget storage, string? path, CancellationToken cancellationToken) =>
        folders.ListAsync(storage, path ?? storage.RemoteRootPath, cancellationToken);

    public Task<StorageFolderListing> CreateStorageFolderAsync(StorageTarget storage, string parentPath, string name, CancellationToken cancellationToken) =>
        folders.CreateAsync(storage, parentPath, name, cancellationToken);
}
