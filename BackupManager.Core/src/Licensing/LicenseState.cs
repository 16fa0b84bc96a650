namespace BackupManager.Core.Licensing;

public enum LicenseState
{
    Active,
    /// <summary>Лицензия не действует: копии не делаются.</summary>
    Critical
}
