namespace BackupManager.Core.Model;

/// <summary>Итог восстановления. Хранится в истории числом: порядок не менять.</summary>
public enum RestoreStatus
{
    Running,
    Succeeded,
    SucceededWithWarnings,
    Failed,
    Cancelled
}
