using BackupManager.Core.Model;

namespace BackupManager.Core.Abstractions;

/// <summary>Выгрузка базы в архиве.</summary>
public sealed record DatabaseDumpMetadata
{
    public string Name { get; init; } = string.Empty;

    public DatabaseKind Kind { get; init; }

    /// <summary>Путь файла выгрузки в архиве, например «databases/&lt;файл&gt;».</summary>
    public string ArchivePath { get; init; } = string.Empty;
}
