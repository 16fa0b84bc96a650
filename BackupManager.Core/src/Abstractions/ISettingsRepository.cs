/*
 * Loads and saves the whole AppSettings object at once.
 */
using BackupManager.Core.Model;

namespace BackupManager.Core.Abstractions;

public interface ISettingsRepository
{
    Task<AppSettings> GetAsync(CancellationToken cancellationToken);

    Task SaveAsync(AppSettings settings, CancellationToken cancellationToken);
}
