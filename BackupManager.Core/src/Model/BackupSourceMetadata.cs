namespace BackupManager.Core.Model;

/// <summary>Источник копии и его корень в архиве.</summary>
public sealed record BackupSourceMetadata
{
    public string SourcePath { get; init; } = string.Empty;
    public string ArchiveRoot { get; init; } = string.Empty;
}
