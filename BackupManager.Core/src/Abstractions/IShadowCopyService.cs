namespace BackupManager.Core.Abstractions;

public interface IShadowCopyService
{
    /// <summary>Снимки томов, на которых лежат пути; отказ — <see cref="Errors.ShadowCopyException"/>.</summary>
    Task<IShadowCopySet> CreateAsync(IReadOnlyList<string> paths, CancellationToken cancellationToken);
}
