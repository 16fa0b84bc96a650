namespace BackupManager.Core.Updates;

/// <summary>Запуск скачанного установщика.</summary>
public interface IInstallerLauncher
{
    /// <summary>Почему установщик здесь не запускается; null — запускается.</summary>
    string? UnsupportedReason { get; }

    IInstallerProcess Start(string installerPath, string arguments);
}
