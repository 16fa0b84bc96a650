namespace BackupManager.Core.Abstractions;

/// <summary>Файл, найденный при обходе источников.</summary>
public sealed record ScannedFile
{
    public string FullPath { get; init; } = string.Empty;

    /// <summary>Путь внутри архива (через «/»).</summary>
    public string ArchivePath { get; init; } = string.Empty;

    public long SizeBytes { get; init; }

    public DateTimeOffset LastWriteTimeUtc { get; init; }
}
