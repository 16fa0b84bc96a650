/*
 * Stores backup jobs by Guid; GetAsync returns a nullable job, and SaveAsync takes the whole job
 * object.
 */
using BackupManager.Core.Model;

namespace BackupManager.Core.Abstractions;

public interface IJobRepository
{
    Task<IReadOnlyList<BackupJob>> GetAllAsync(CancellationToken cancellationToken);

    Task<BackupJob?> GetAsync(Guid jobId, CancellationToken cancellationToken);

    Task SaveAsync(BackupJob job, CancellationToken cancellationToken);

    Task DeleteAsync(Guid jobId, CancellationToken cancellationToken);
}
