namespace BackupManager.Core.Ipc;

/// <summary>Файл в папке хранилища.</summary>
public sealed record StorageFileEntry(string Name, long SizeBytes, DateTimeOffset? ModifiedUtc);
