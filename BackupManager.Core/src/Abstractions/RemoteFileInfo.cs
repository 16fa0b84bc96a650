/*
 * Returned by IStorageProvider listings and lookups; ModifiedUtc is nullable, so a file can come
 * without a time.
 */
namespace BackupManager.Core.Abstractions;

/// <summary>Файл на хранилище.</summary>
public sealed record RemoteFileInfo
{
    public string Name { get; init; } = string.Empty;

    public string FullPath { get; init; } = string.Empty;

    public long SizeBytes { get; init; }

    public DateTimeOffset? ModifiedUtc { get; init; }
}
