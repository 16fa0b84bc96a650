/*
 * Holds the outcome of one job run: timing, the archive's identity, size and hash, retention
 * totals, attempt count, warnings, per-storage rows and, on failure, the error category, messages
 * and failed phase. The two computed members derive success and run time from the stored values.
 */
using BackupManager.Core.Model;

namespace BackupManager.Application.Backup;

/// <summary>Итог одного запуска задания.</summary>
public sealed record BackupRunResult
{
    public Guid RunId { get; init; }
    public Guid JobId { get; init; }
    public BackupStatus Status { get; init; }
    public DateTimeOffset StartedAtUtc { get; init; }
    public DateTimeOffset CompletedAtUtc { get; init; }
    public Guid? BackupId { get; init; }
    public string? ArchiveFileName { get; init; }
    public string? RemotePath { get; init; }
    public string? ArchiveSha256 { get; init; }
    public long FileCount { get; init; }
    public long TotalBytes { get; init; }
    public long ArchiveSizeBytes { get; init; }
    public int AttemptsMade { get; init; }
    public int BackupsKept { get; init; }
    public long StoredBytes { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = [];

    /// <summary>Строки по хранилищам; пусто, если хранилище одно.</summary>
    public IReadOnlyList<StorageDelivery> Storages { get; init; } = [];

    public ErrorCategory? ErrorCategory { get; init; }
    public string? ErrorMessage { get; init; }
    public string? TechnicalDetails { get; init; }
    public BackupPhase? FailedPhase { get; init; }

    /// <summary>
    /// A run that finished with warnings still counts as successful; every other status counts as
    /// not successful.
    /// </summary>
    public bool IsSuccessful => Status is BackupStatus.Success or BackupStatus.CompletedWithWarnings;
    /// <summary>
    /// There is no clamping: the result is negative if CompletedAtUtc is earlier than StartedAtUtc.
    /// </summary>
    public TimeSpan Duration => CompletedAtUtc - StartedAtUtc;
}
