namespace BackupManager.UI.ViewModels;

/// <summary>Вкладки раздела отчётов, в порядке их расположения.</summary>
public enum ReportsTab
{
    BackupHistory,
    RestoreHistory,
    Logs
}
