using BackupManager.Core.Abstractions;
using BackupManager.Core.Errors;
using BackupManager.Core.Model;
using Microsoft.Extensions.Logging;

namespace BackupManager.Infrastructure.Storage;

/// <summary>
/// Создаёт провайдер хранилища по его виду; пароль (ключ, код подключения) читается из хранилища секретов
/// по <see cref="StorageTarget.PasswordSecretId"/>.
/// </summary>
public sealed class StorageProviderFactory(
    ISecretStore secrets,
    INetworkShareConnector shareConnector,
    ILoggerFactory loggerFactory) : IStorageProviderFactory
{
    /// <inheritdoc />
    public async Task<IStorageProvider> CreateAsync(StorageTarget target, CancellationToken cancellationToken)
    {
        var secret = string.IsNullOrWhiteSpace(target.PasswordSecretId)
            ? null
            : await secrets.GetAsync(target.PasswordSecretId, cancellationToken);
        var password = secret ?? string.Empty;
        return target.Kind switch
        {
            StorageKind.Ftp or StorageKind.Ftps or StorageKind.FtpsExplicit =>
                new FtpStorageProvider(target, password, loggerFactory.CreateLogger<FtpStorageProvider>()),
            StorageKind.NetworkShare =>
                new NetworkShareStorageProvider(target, secret, shareConnector, loggerFactory.CreateLogger<NetworkShareStorageProvider>()),
            StorageKind.WebDav => new WebDavStorageProvider(target, password, loggerFactory.CreateLogger<WebDavStorageProvider>()),
            StorageKind.Sftp => new SftpStorageProvider(target, password, loggerFactory.CreateLogger<SftpStorageProvider>()),
            StorageKind.S3 => new S3StorageProvider(target, password, loggerFactory.CreateLogger<S3StorageProvider>()),
            StorageKind.Hub => new HubDirectStorageProvider(target, password, loggerFactory.CreateLogger<HubDirectStorageProvider>()),
            _ => throw new ConfigurationException(
                "Вид хранилища не поддерживается этой версией программы.",
                $"StorageTarget.Kind = {target.Kind} ({target.Host}).")
        };
    }
}
