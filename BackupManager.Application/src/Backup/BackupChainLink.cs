namespace BackupManager.Application.Backup;

/// <summary>Копия цепочки, которая должна быть на хранилище.</summary>
public sealed record BackupChainLink(Guid RunId, string ArchiveFileName);
