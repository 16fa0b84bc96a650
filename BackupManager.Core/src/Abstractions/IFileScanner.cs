using BackupManager.Core.Model;

namespace BackupManager.Core.Abstractions;

public interface IFileScanner
{
    /// <summary>Файлы источников по фильтрам; пропущенное записывается в <paramref name="issues"/>.</summary>
    IAsyncEnumerable<ScannedFile> ScanAsync(IReadOnlyList<BackupSource> sources, FilterRules filters,
        ICollection<ScanIssue> issues, CancellationToken cancellationToken);
}
