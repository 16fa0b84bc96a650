namespace BackupManager.Core.Model;

/// <summary>Теневая копия (VSS) для открытых файлов.</summary>
public enum ShadowCopyMode
{
    Off,
    IfPossible,
    Required
}
