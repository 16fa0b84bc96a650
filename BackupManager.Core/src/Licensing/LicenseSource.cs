namespace BackupManager.Core.Licensing;

/// <summary>Откуда лицензия.</summary>
public enum LicenseSource
{
    None,
    /// <summary>Разрешение центра отчётов.</summary>
    Center,
    /// <summary>Ключ этого компьютера.</summary>
    LocalKey
}
