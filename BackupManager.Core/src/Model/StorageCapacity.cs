namespace BackupManager.Core.Model;

/// <summary>Объём хранилища и свободное место; null — хранилище не сообщает. Source — откуда взяты числа.</summary>
public sealed record StorageCapacity(long? TotalBytes, long? FreeBytes, string? Source);
