namespace BackupManager.Core.Model;

/// <summary>Ход запуска для окна.</summary>
public sealed record BackupProgress
{
    public Guid RunId { get; init; }
    public Guid JobId { get; init; }
    public BackupPhase Phase { get; init; }
    public string? CurrentFile { get; init; }
    public long FilesProcessed { get; init; }
    public long TotalFiles { get; init; }
    public long BytesProcessed { get; init; }
    public long TotalBytes { get; init; }
    public double BytesPerSecond { get; init; }
    public TimeSpan? Eta { get; init; }
    public int Attempt { get; init; }
    /// <summary>Хранилище, с которым идёт работа; null — ещё ни с каким.</summary>
    public string? Storage { get; init; }
}
