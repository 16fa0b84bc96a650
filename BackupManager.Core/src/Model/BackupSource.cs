namespace BackupManager.Core.Model;

/// <summary>Папка или файл задания и его корень внутри архива.</summary>
public sealed record BackupSource
{
    public string Path { get; init; } = string.Empty;
    public string ArchiveRoot { get; init; } = string.Empty;
    public bool Recursive { get; init; } = true;
}
