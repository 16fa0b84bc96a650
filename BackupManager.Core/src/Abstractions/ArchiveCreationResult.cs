/*
 * The result returned by IArchiveWriter.CreateAsync: counts of packed files and bytes, the
 * archive's own size and the metadata written into it.
 */
using BackupManager.Core.Model;

namespace BackupManager.Core.Abstractions;

public sealed record ArchiveCreationResult
{
    public long FileCount { get; init; }

    public long TotalBytes { get; init; }

    public long ArchiveSizeBytes { get; init; }

    /// <summary>Файлы, которые не удалось прочитать при упаковке.</summary>
    public IReadOnlyList<ScanIssue> SkippedFiles { get; init; } = [];

    public required BackupMetadata Metadata { get; init; }
}
