/*
 * Packs files that arrive as an async sequence into one archive at a local path, together with the
 * given metadata.
 */
using BackupManager.Core.Model;

namespace BackupManager.Core.Abstractions;

public interface IArchiveWriter
{
    Task<ArchiveCreationResult> CreateAsync(string archivePath, IAsyncEnumerable<ScannedFile> files, BackupMetadata metadata,
        ArchiveCompressionLevel compression, IProgress<ArchiveWriteProgress>? progress, CancellationToken cancellationToken);
}
