/*
 * Holds the part of a run's outcome that a report needs: identifiers, timing, status, archive
 * details, retention totals, attempt count, error fields and warnings. Unlike BackupRunResult, it
 * carries the backup type and lists storages as plain host:port descriptions rather than delivery
 * rows.
 */
using BackupManager.Core.Model;

namespace BackupManager.Application.Reporting;

/// <summary>Итог запуска в том виде, в каком он нужен отчёту.</summary>
public sealed record BackupRunResultView
{
    public Guid RunId { get; init; }
    public Guid? BackupId { get; init; }
    public DateTimeOffset StartedAtUtc { get; init; }
    public DateTimeOffset CompletedAtUtc { get; init; }
    public BackupStatus Status { get; init; }
    public BackupType BackupType { get; init; }
    public long FileCount { get; init; }
    public long TotalBytes { get; init; }
    public long ArchiveSizeBytes { get; init; }
    public string? ArchiveFileName { get; init; }
    public string? RemotePath { get; init; }
    public string? ArchiveSha256 { get; init; }
    public int BackupsKept { get; init; }
    public long StoredBytes { get; init; }
    public int AttemptsMade { get; init; }
    public ErrorCategory? ErrorCategory { get; init; }
    public string? ErrorMessage { get; init; }
    public string? TechnicalDetails { get; init; }
    /// <summary>
    /// Defaults to an empty list, so report code can enumerate it without null checks.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = [];

    /// <summary>Хранилища, куда копия доставлена (описания <c>host:port</c>).</summary>
    public IReadOnlyList<string> Storages { get; init; } = [];
}
