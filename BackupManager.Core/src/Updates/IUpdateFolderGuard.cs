using Microsoft.Win32.SafeHandles;

namespace BackupManager.Core.Updates;

/// <summary>Граница папки обновлений: установщик скачивается и запускается только внутри неё.</summary>
public interface IUpdateFolderGuard
{
    /// <summary>Создаёт папку внутри <paramref name="downloadRoot"/>, не пропуская ссылок на пути.</summary>
    void PrepareFolder(string downloadRoot, string folder);

    /// <summary>Проверяет открытый установщик перед запуском; при нарушении — исключение.</summary>
    void VerifyBeforeLaunch(string downloadRoot, string installerPath, SafeFileHandle handle);
}
