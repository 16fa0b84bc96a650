namespace BackupManager.Core.Ipc;

/// <summary>Чем подтверждены права администратора в сеансе окна.</summary>
public enum AccessSource
{
    /// <summary>Прав администратора нет.</summary>
    None,
    WindowsAdministrator,
    AdminPassword
}
