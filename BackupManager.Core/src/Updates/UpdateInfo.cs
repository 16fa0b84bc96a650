namespace BackupManager.Core.Updates;

/// <summary>Состояние обновления для окна.</summary>
public sealed record UpdateInfo
{
    public string CurrentVersion { get; init; } = string.Empty;
    /// <summary>Более новая версия на сайте; null — её нет.</summary>
    public string? AvailableVersion { get; init; }
    public DateOnly? AvailableReleaseDate { get; init; }
    /// <summary>Последняя версия на сайте по последней проверке.</summary>
    public string? LatestVersion { get; init; }
    public UpdatePhase Phase { get; init; }
    public string? Message { get; init; }
    public DateTimeOffset? LastCheckedUtc { get; init; }
    public string? LastCheckError { get; init; }
    public bool CanInstall { get; init; }
    public string? CannotInstallReason { get; init; }
    public string? InstallerLogPath { get; init; }
    /// <summary>Ход скачивания; null — не скачивается.</summary>
    public long? DownloadedBytes { get; init; }
    public long? TotalBytes { get; init; }
}
