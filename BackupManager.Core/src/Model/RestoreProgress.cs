/*
 * Snapshot of a running restore for the window: archive and phase, current file, file and byte
 * counters against totals, speed and estimated time left.
 */
namespace BackupManager.Core.Model;

/// <summary>Ход восстановления для окна.</summary>
public sealed record RestoreProgress
{
    public Guid RestoreId { get; init; }
    public RestorePhase Phase { get; init; }
    public string ArchiveFileName { get; init; } = string.Empty;
    public string? CurrentFile { get; init; }
    public long FilesProcessed { get; init; }
    public long TotalFiles { get; init; }
    public long BytesProcessed { get; init; }
    public long TotalBytes { get; init; }
    public double BytesPerSecond { get; init; }
    public TimeSpan? Eta { get; init; }
}
