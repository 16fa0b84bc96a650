namespace BackupManager.Core.Model;

/// <summary>Какие файлы брать в копию.</summary>
public sealed record FilterRules
{
    public IReadOnlyList<string> IncludePatterns { get; init; } = [];
    public IReadOnlyList<string> ExcludePatterns { get; init; } = [];
    public IReadOnlyList<string> ExcludeDirectoryNames { get; init; } = [];
    public IReadOnlyList<string> ExcludeDirectoryPaths { get; init; } = [];
    /// <summary>Файлы больше этого размера пропускаются; null — без ограничения.</summary>
    public long? MaxFileSizeBytes { get; init; }
    public bool FollowSymlinks { get; init; }
}
