using BackupManager.Core.Model;

namespace BackupManager.Core.Abstractions;

public interface IStorageProviderFactory
{
    /// <summary>Хранилище нужного вида; пароль берётся из хранилища секретов.</summary>
    Task<IStorageProvider> CreateAsync(StorageTarget target, CancellationToken cancellationToken);
}
