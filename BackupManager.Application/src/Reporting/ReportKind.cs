namespace BackupManager.Application.Reporting;

/// <summary>О чём отчёт центру.</summary>
public enum ReportKind
{
    Backup,
    MissedExecution,
    Restore,
    SystemAlert
}
