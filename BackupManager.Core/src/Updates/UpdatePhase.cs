namespace BackupManager.Core.Updates;

/// <summary>Стадия обновления. Хранится по имени в файле состояния: члены не переименовывать.</summary>
public enum UpdatePhase
{
    Idle,
    Available,
    Downloading,
    /// <summary>Скачано, ждёт окончания копий и восстановлений.</summary>
    Scheduled,
    Installing,
    Failed
}
