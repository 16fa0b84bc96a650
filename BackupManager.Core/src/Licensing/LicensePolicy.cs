namespace BackupManager.Core.Licensing;

/// <summary>Что открывает лицензия — текстом для окна.</summary>
public static class LicensePolicy
{
    public static string Describe(LicenseModules modules)
        => modules == LicenseModules.None ? "без дополнительных модулей" : modules.ToString();
}
