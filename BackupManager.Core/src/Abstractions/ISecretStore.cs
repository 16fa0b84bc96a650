namespace BackupManager.Core.Abstractions;

/// <summary>Хранилище секретов: пароли и ключи по идентификатору.</summary>
public interface ISecretStore
{
    /// <summary>null — секрета нет.</summary>
    Task<string?> GetAsync(string secretId, CancellationToken cancellationToken);

    Task SetAsync(string secretId, string secretValue, CancellationToken cancellationToken);

    Task DeleteAsync(string secretId, CancellationToken cancellationToken);
}
