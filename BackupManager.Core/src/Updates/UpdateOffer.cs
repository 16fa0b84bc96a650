namespace BackupManager.Core.Updates;

/// <summary>Версия из подписанного манифеста и её установщик.</summary>
public sealed record UpdateOffer
{
    public required Version Version { get; init; }
    public required string VersionText { get; init; }
    public DateOnly ReleaseDate { get; init; }
    /// <summary>Метка ключа, которым подписан манифест.</summary>
    public required string SignedBy { get; init; }
    public long SizeBytes { get; init; }
    public required string FileName { get; init; }
    public required Uri InstallerUrl { get; init; }
    /// <summary>SHA-256 установщика, строчный hex.</summary>
    public required string Sha256 { get; init; }
}
