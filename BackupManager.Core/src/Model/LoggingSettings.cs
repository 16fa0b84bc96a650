namespace BackupManager.Core.Model;

public sealed record LoggingSettings
{
    /// <summary>Уровень журнала Serilog: Verbose, Debug, Information, Warning, Error.</summary>
    public string MinimumLevel { get; init; } = "Information";
    public int RetainedDays { get; init; } = 30;
    /// <summary>Предел размера всех журналов; 0 — без предела.</summary>
    public int MaxTotalSizeMegabytes { get; init; } = 500;
}
