namespace BackupManager.Core.Licensing;

/// <summary>Дополнительные модули лицензии.</summary>
[Flags]
public enum LicenseModules
{
    None = 0
}
