namespace BackupManager.Core.Storage;

/// <summary>Содержимое метки хранилища: общий номер и размер тома, если известен.</summary>
public sealed record MarkerInfo(string Id, long? VolumeBytes);
