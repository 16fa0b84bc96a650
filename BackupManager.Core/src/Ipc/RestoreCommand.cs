namespace BackupManager.Core.Ipc;

/// <summary>
/// Восстановление из окна: копия на хранилище задания (JobId, StorageIndex, RemoteArchivePath)
/// или архив на диске (LocalArchivePath).
/// </summary>
public sealed record RestoreCommand
{
    public Guid? JobId { get; init; }
    public string? RemoteArchivePath { get; init; }
    /// <summary>0 — основное хранилище задания.</summary>
    public int StorageIndex { get; init; }
    public string? LocalArchivePath { get; init; }
    public string DestinationPath { get; init; } = string.Empty;
    public string? ArchivePassword { get; init; }
    public bool VerifyArchive { get; init; }
    public bool Overwrite { get; init; }
    public bool KeepBoth { get; init; }
    public bool PreserveTimestamps { get; init; }
    public string? ExpectedSha256 { get; init; }
    public bool RestoreDatabases { get; init; }
    public bool ReplaceExistingDatabases { get; init; }
    /// <summary>Имя базы, в которую восстанавливать; null — как решит служба.</summary>
    public string? DatabaseTargetName { get; init; }
}
