namespace BackupManager.Core.Model;

/// <summary>Как копия дошла до одного хранилища задания.</summary>
public sealed record StorageDelivery
{
    /// <summary>Номер хранилища в задании, с 0 (0 — основное).</summary>
    public int Index { get; init; }
    /// <summary>Адрес хранилища (<see cref="StorageTarget.Describe"/>).</summary>
    public string Storage { get; init; } = string.Empty;
    public bool Delivered { get; init; }
    public string? RemotePath { get; init; }
    public int AttemptsMade { get; init; }
    public int BackupsKept { get; init; }
    public long StoredBytes { get; init; }
    public ErrorCategory? ErrorCategory { get; init; }
    public string? ErrorMessage { get; init; }
}
