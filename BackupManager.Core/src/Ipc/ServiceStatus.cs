namespace BackupManager.Core.Ipc;

/// <summary>Состояние службы для строки состояния окна.</summary>
public sealed record ServiceStatus
{
    public string Version { get; init; } = string.Empty;
    public int RunningJobs { get; init; }
    public bool SchedulerPaused { get; init; }
    /// <summary>Отчётов для центра в очереди.</summary>
    public int PendingReports { get; init; }
}
