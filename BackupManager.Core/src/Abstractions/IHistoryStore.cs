/*
 * Backup runs and restores are saved and queried through separate methods, and the list queries
 * take a limit on how many records to return.
 */
using BackupManager.Core.Model;

namespace BackupManager.Core.Abstractions;

/// <summary>История копирований и восстановлений.</summary>
public interface IHistoryStore
{
    Task SaveBackupRunAsync(BackupRunRecord record, CancellationToken cancellationToken);

    Task<IReadOnlyList<BackupRunRecord>> GetBackupRunsAsync(Guid? jobId, int limit, CancellationToken cancellationToken);

    /// <summary>
    /// Both lookups return a nullable record, so a job with no matching run gives null.
    /// </summary>
    Task<BackupRunRecord?> GetLastSuccessfulRunAsync(Guid jobId, CancellationToken cancellationToken);

    Task<BackupRunRecord?> GetLastRunAsync(Guid jobId, CancellationToken cancellationToken);

    /// <summary>Успешные запуски задания, архив которых ещё числится на хранилище.</summary>
    Task<IReadOnlyList<BackupRunRecord>> GetSuccessfulRunsWithArchiveAsync(Guid jobId, CancellationToken cancellationToken);

    Task SaveRestoreAsync(RestoreRecord record, CancellationToken cancellationToken);

    Task<IReadOnlyList<RestoreRecord>> GetRestoresAsync(int limit, CancellationToken cancellationToken);

    /// <summary>
    /// Records, by run id, that the run's archive file is missing from storage.
    /// </summary>
    Task MarkRemoteFileMissingAsync(Guid runId, CancellationToken cancellationToken);
}
