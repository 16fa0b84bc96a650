namespace BackupManager.Core.Abstractions;

public interface IChainSnapshotStore
{
    Task<ChainSnapshot?> GetAsync(Guid jobId, CancellationToken cancellationToken);

    /// <summary>Новый состав цепочки вместо прежнего (полная копия).</summary>
    Task ReplaceAsync(Guid jobId, Guid chainId, IReadOnlyList<ChainFileEntry> files, DateTimeOffset updatedUtc, CancellationToken cancellationToken);

    /// <summary>Изменившиеся файлы поверх прежнего состава (копия изменений).</summary>
    Task MergeAsync(Guid jobId, Guid chainId, IReadOnlyList<ChainFileEntry> files, DateTimeOffset updatedUtc, CancellationToken cancellationToken);

    Task DeleteAsync(Guid jobId, CancellationToken cancellationToken);
}
