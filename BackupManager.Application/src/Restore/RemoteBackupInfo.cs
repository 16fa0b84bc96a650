namespace BackupManager.Application.Restore;

using BackupManager.Core.Model;
using System.Text.Json.Serialization;

/// <summary>
/// Result of a remote backup listing operation.
/// </summary>
public sealed record RemoteBackupInfo
{
    /// <summary>
    /// Required members must be set in every object initializer, so a listing entry cannot exist
    /// without a name, path, size and creation time; the optional members default to null or false.
    /// </summary>
    public required string FileName { get; init; }
    public required string RemotePath { get; init; }
    public required long SizeBytes { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }

    /// <summary>Last-modified time from the remote server.</summary>
    public DateTimeOffset? ModifiedUtc { get; init; }

    /// <summary>
    /// Backup type.
    /// </summary>
    public BackupType BackupType { get; init; }

    public string? JobName { get; init; }
    /// <summary>
    /// JobId and BackupId stay null when the owning job or backup is not identified.
    /// </summary>
    public Guid? JobId { get; init; }
    public Guid? BackupId { get; init; }

    /// <summary>
    /// Backup content SHA-256 hash (integrity verification).
    /// </summary>
    public string? Sha256 { get; init; }

    /// <summary>
    /// Number of files in the backup (archive view).
    /// </summary>
    public long? FileCount { get; init; }

    /// <summary>
    /// Whether this backup has a metadata file.
    /// </summary>
    public bool HasMetadata { get; init; }
    /// <summary>
    /// HasMetadata is set independently of this property, so it can be true while Metadata is still
    /// null.
    /// </summary>
    public BackupMetadata? Metadata { get; init; }

    /// <summary>
    /// Human-readable item display name.
    /// </summary>
    public string? ItemName { get; init; }
}
