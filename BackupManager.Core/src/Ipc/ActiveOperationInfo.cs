namespace BackupManager.Core.Ipc;

/// <summary>Идущая копия или восстановление — для панели «Активные операции».</summary>
public sealed record ActiveOperationInfo
{
    public Guid OperationId { get; init; }
    public ActiveOperationKind Kind { get; init; }
    public string Title { get; init; } = string.Empty;
    public string PhaseText { get; init; } = string.Empty;
    /// <summary>Доля выполненного от 0 до 1; null — неизвестна.</summary>
    public double? Fraction { get; init; }
    public long BytesProcessed { get; init; }
    public long TotalBytes { get; init; }
    public long FilesProcessed { get; init; }
    public long TotalFiles { get; init; }
    public double BytesPerSecond { get; init; }
    public TimeSpan? Eta { get; init; }
    public int Attempt { get; init; }
    public string? CurrentFile { get; init; }
    /// <summary>Пройденные шаги, по строке на шаг.</summary>
    public IReadOnlyList<string> Steps { get; init; } = [];
}
