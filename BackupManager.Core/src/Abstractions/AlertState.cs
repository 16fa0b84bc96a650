namespace BackupManager.Core.Abstractions;

/// <summary>Состояние проблемы; хранится числом.</summary>
public enum AlertState
{
    /// <summary>Проблемы нет.</summary>
    None,

    /// <summary>Проблема открыта, отчёт о ней отправлен.</summary>
    Active,

    /// <summary>Проблема снята.</summary>
    Resolved,
}
