/*
 * The result of listing a storage folder for the folder picker.
 */
namespace BackupManager.Core.Ipc;

/// <summary>Содержимое папки хранилища для выбора папки; при неудаче — Error.</summary>
public sealed record StorageFolderListing
{
    public bool Success { get; init; }
    public string? Error { get; init; }
    public string Path { get; init; } = string.Empty;
    public IReadOnlyList<string> Folders { get; init; } = [];
    public IReadOnlyList<StorageFileEntry> Files { get; init; } = [];

    /// <summary>
    /// Builds a failed listing in which Success keeps its default of false and Folders and Files
    /// stay empty, so callers read only Path and Error.
    /// </summary>
    public static StorageFolderListing Failure(string path, string error) => new() { Path = path, Error = error };
}
