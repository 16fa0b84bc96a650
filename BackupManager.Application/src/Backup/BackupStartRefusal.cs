namespace BackupManager.Application.Backup;

/// <summary>Почему запуск не состоялся.</summary>
public enum BackupStartRefusal
{
    None,
    Disabled,
    AlreadyRunning,
    ClientBlocked,
    LicenseRequired
}
