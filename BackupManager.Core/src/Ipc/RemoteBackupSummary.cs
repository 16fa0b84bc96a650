namespace BackupManager.Core.Ipc;

/// <summary>Копия на хранилище — строка списка восстановления.</summary>
public sealed record RemoteBackupSummary
{
    /// <summary>Задание копии; null — не определено.</summary>
    public Guid? JobId { get; init; }
    public string FileName { get; init; } = string.Empty;
    public string RemotePath { get; init; } = string.Empty;
    public string Sha256 { get; init; } = string.Empty;
    /// <summary>База или папка, которой копия сделана отдельно; null — копия всего задания.</summary>
    public string? ItemName { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
}
