namespace BackupManager.Core.Events;

/// <summary>Копия числится в истории, но её файла нет на хранилище.</summary>
public sealed record StorageFileMissingEvent : NotificationEvent
{
    public override NotificationKind Kind => NotificationKind.StorageFileMissing;

    public override string? DeduplicationKey => $"{Scope}:missing:{ArchiveFileName}";

    public string ArchiveFileName { get; init; } = string.Empty;

    public string? RemotePath { get; init; }
}
