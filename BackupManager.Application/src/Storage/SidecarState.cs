namespace BackupManager.Application.Storage;

/// <summary>Что с файлом метаданных рядом с архивом.</summary>
public enum SidecarState
{
    Absent,
    Read,
    Unreadable
}
