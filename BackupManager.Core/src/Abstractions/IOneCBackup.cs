/*
 * Finds 1C information bases and dumps those of a OneCSource into a work directory, giving one
 * result per dumped base.
 */
using BackupManager.Core.Model;

namespace BackupManager.Core.Abstractions;

public interface IOneCBackup
{
    Task<IReadOnlyList<OneCBaseInfo>> FindBasesAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<OneCDumpResult>> DumpAsync(OneCSource source, string workDirectory,
        IProgress<string>? progress, CancellationToken cancellationToken);
}
