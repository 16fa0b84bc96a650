namespace BackupManager.UI.ViewModels;

/// <summary>Что делать с файлами, которые уже есть в папке восстановления.</summary>
public enum ExistingFiles
{
    Skip,
    Replace,
    KeepBoth
}
