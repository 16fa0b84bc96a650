using BackupManager.Core.Model;

namespace BackupManager.Application.Retention;

/// <summary>Хранение копий задания на хранилище: удаление старых и недоделанных.</summary>
public interface IRetentionService
{
    /// <param name="justCreated">Имя только что созданного архива: он всегда остаётся.</param>
    Task<RetentionResult> ApplyAsync(BackupJob job, CancellationToken cancellationToken, string? justCreated = null);

    /// <summary>Убирает недоделанные загрузки задания старше <paramref name="olderThan"/>; возвращает их число.</summary>
    Task<int> CleanupStaleUploadsAsync(BackupJob job, TimeSpan olderThan, CancellationToken cancellationToken);

    /// <summary>То же с возрастом из настроек хранения задания.</summary>
    Task<int> CleanupStaleUploadsAsync(BackupJob job, CancellationToken cancellationToken);
}
