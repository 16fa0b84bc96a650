namespace BackupManager.Core.Model;

/// <summary>Фаза запуска. Хранится в истории числом: порядок не менять.</summary>
public enum BackupPhase
{
    Preparing,
    DumpingDatabases,
    Scanning,
    CreatingArchive,
    VerifyingArchive,
    ConnectingToStorage,
    UploadingArchive,
    VerifyingRemoteArchive,
    PublishingArchive,
    ApplyingRetention,
    Finalizing
}
