/*
 * One entry of an opened archive as listed by IArchiveHandle.Entries; directories appear as
 * entries too.
 */
namespace BackupManager.Core.Abstractions;

public sealed record ArchiveEntryInfo
{
    public string Name { get; init; } = string.Empty;

    public bool IsDirectory { get; init; }

    public long SizeBytes { get; init; }

    public DateTimeOffset LastWriteTimeUtc { get; init; }
}
