namespace BackupManager.UI.ViewModels;

/// <summary>Как восстанавливать копию базы данных.</summary>
public enum DatabaseRestoreMode
{
    FilesOnly,
    Replace,
    NewBase,
    OtherBase
}
