namespace BackupManager.Core.Abstractions;

public interface IJobStateStore
{
    /// <summary>null — состояние задания ещё не сохранялось.</summary>
    Task<JobRuntimeState?> GetAsync(Guid jobId, CancellationToken cancellationToken);

    Task SaveAsync(JobRuntimeState state, CancellationToken cancellationToken);
}
