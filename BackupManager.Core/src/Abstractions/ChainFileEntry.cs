namespace BackupManager.Core.Abstractions;

/// <summary>Файл в составе цепочки копий: путь в архиве, размер и время изменения.</summary>
public sealed record ChainFileEntry(string ArchivePath, long SizeBytes, DateTimeOffset LastWriteTimeUtc);
