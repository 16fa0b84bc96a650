using BackupManager.Core.Model;

namespace BackupManager.Application.Restore;

/// <summary>
/// Detailed outcome of a restore operation.
/// </summary>
public sealed record RestoreResult
{
    /// <summary>Identifier of the restore operation.</summary>
    public required Guid RestoreId { get; init; }

    /// <summary>Overall terminal status.</summary>
    public required RestoreStatus Status { get; init; }

    /// <summary>UTC timestamp when the restore started.</summary>
    public required DateTimeOffset StartedAtUtc { get; init; }

    /// <summary>UTC timestamp when the restore completed.</summary>
    public required DateTimeOffset CompletedAtUtc { get; init; }

    /// <summary>Total restore duration.</summary>
    public TimeSpan Duration => CompletedAtUtc - StartedAtUtc;

    /// <summary>File name of the restored archive.</summary>
    public required string ArchiveFileName { get; init; }

    /// <summary>Destination path that was restored into.</summary>
    public required string DestinationPath { get; init; }

    /// <summary>Number of archive entries successfully restored.</summary>
    public long FilesRestored { get; init; }

    /// <summary>Number of archive entries skipped.</summary>
    public long FilesSkipped { get; init; }

    /// <summary>Number of archive entries overwritten.</summary>
    public long FilesOverwritten { get; init; }

    /// <summary>Number of archive entries that failed to restore.</summary>
    public long FilesFailed { get; init; }

    /// <summary>Total bytes restored to the destination.</summary>
    public long BytesRestored { get; init; }

    /// <summary>Embedded metadata of the restored archive.</summary>
    public BackupMetadata? Metadata { get; init; }

    /// <summary>Phase that failed, or <see langword="null"/> on success.</summary>
    public RestorePhase? FailedPhase { get; init; }

    /// <summary>Categorised error, or <see langword="null"/> on success.</summary>
    public ErrorCategory? ErrorCategory { get; init; }

    /// <summary>Failure summary; <see langword="null"/> on success.</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>Non-fatal warnings observed during restore.</summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    /// <summary><see langword="true"/> when <see cref="Status"/> is <see cref="RestoreStatus.Succeeded"/> or <see cref="RestoreStatus.SucceededWithWarnings"/>.</summary>
    public bool IsSuccessful => Status is RestoreStatus.Succeeded or RestoreStatus.SucceededWithWarnings;
}
