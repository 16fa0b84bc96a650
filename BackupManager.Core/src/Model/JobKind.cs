namespace BackupManager.Core.Model;

/// <summary>Что копирует задание.</summary>
public enum JobKind
{
    Files,
    Databases,
    OneC
}
