/*
 * Persistence of AlertRecord entries, looked up by their Key string; GetAllAsync lists every
 * stored record.
 */
namespace BackupManager.Core.Abstractions;

public interface IAlertStateStore
{
    Task<AlertRecord?> GetAsync(string alertKey, CancellationToken cancellationToken);

    Task SaveAsync(AlertRecord record, CancellationToken cancellationToken);

    Task<IReadOnlyList<AlertRecord>> GetAllAsync(CancellationToken cancellationToken);
}
