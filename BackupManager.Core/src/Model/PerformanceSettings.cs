namespace BackupManager.Core.Model;

public sealed record PerformanceSettings
{
    /// <summary>Копировать с пониженным приоритетом процессора и диска.</summary>
    public bool BackgroundPriority { get; init; } = true;
}
