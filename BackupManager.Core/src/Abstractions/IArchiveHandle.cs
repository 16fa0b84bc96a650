/*
 * Obtained from IArchiveReader.OpenAsync and disposed asynchronously; its entries are listed up
 * front and opened by name as streams.
 */
using BackupManager.Core.Model;

namespace BackupManager.Core.Abstractions;

/// <summary>Открытый архив.</summary>
public interface IArchiveHandle : IAsyncDisposable
{
    IReadOnlyList<ArchiveEntryInfo> Entries { get; }

    Stream OpenEntry(string name);

    /// <summary>backup.json архива; null — его нет.</summary>
    Task<BackupMetadata?> ReadMetadataAsync(CancellationToken cancellationToken);
}
