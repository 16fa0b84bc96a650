namespace BackupManager.Core.Ipc;

/// <summary>Сколько места занимают журналы службы и как долго они хранятся.</summary>
public sealed record LogUsageInfo
{
    public int FileCount { get; init; }
    public long TotalSizeBytes { get; init; }
    public string Directory { get; init; } = string.Empty;
    public string RetentionSummary { get; init; } = string.Empty;
}
