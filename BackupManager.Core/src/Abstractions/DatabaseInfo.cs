/*
 * One item of the list returned by IDatabaseBackup.ListDatabasesAsync for a source.
 */
namespace BackupManager.Core.Abstractions;

/// <summary>База на сервере.</summary>
public sealed record DatabaseInfo
{
    public string Name { get; init; } = string.Empty;

    public long SizeBytes { get; init; }

    public bool IsSystem { get; init; }
}
