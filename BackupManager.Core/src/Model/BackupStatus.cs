namespace BackupManager.Core.Model;

/// <summary>Итог запуска. Хранится в истории числом: порядок не менять.</summary>
public enum BackupStatus
{
    Queued,
    Running,
    Success,
    CompletedWithWarnings,
    Failed,
    Cancelled,
    Missed
}
