/*
 * Remote storage for backup archives: directory checks and listing, file info, upload, download,
 * rename and delete, plus optional capacity and share listing. The provider is disposed
 * asynchronously once the caller is done with it. The last two members have default bodies that
 * return null and an empty list, so a provider that does not override them reports neither
 * capacity nor shares.
 */
using BackupManager.Core.Model;

namespace BackupManager.Core.Abstractions;

/// <summary>Хранилище копий. Пути — абсолютные, через «/», внутри корня хранилища.</summary>
public interface IStorageProvider : IAsyncDisposable
{
    /// <summary>
    /// Reports the outcome as a StorageTestResult made of named steps and a summary.
    /// </summary>
    Task<StorageTestResult> TestConnectionAsync(string remotePath, CancellationToken cancellationToken);

    Task EnsureDirectoryAsync(string remotePath, CancellationToken cancellationToken);

    Task<bool> DirectoryExistsAsync(string remotePath, CancellationToken cancellationToken);

    /// <summary>Полные пути вложенных папок.</summary>
    Task<IReadOnlyList<string>> ListDirectoriesAsync(string remotePath, CancellationToken cancellationToken);

    Task<IReadOnlyList<RemoteFileInfo>> ListFilesAsync(string remotePath, CancellationToken cancellationToken);

    /// <summary>null — файла нет.</summary>
    Task<RemoteFileInfo?> GetFileInfoAsync(string remotePath, CancellationToken cancellationToken);

    /// <summary>
    /// expectedLength is nullable, and progress and the token default to none when omitted.
    /// </summary>
    Task UploadAsync(Stream source, string remotePath, long? expectedLength,
        IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Copies the remote file into the stream the caller supplies.
    /// </summary>
    Task DownloadAsync(string remotePath, Stream destination,
        IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default);

    Task RenameAsync(string fromRemotePath, string toRemotePath, CancellationToken cancellationToken);

    Task DeleteFileAsync(string remotePath, CancellationToken cancellationToken);

    /// <summary>Объём и свободное место; null — хранилище их не сообщает.</summary>
    Task<StorageCapacity?> GetCapacityAsync(string remotePath, CancellationToken cancellationToken) =>
        Task.FromResult<StorageCapacity?>(null);

    /// <summary>Общие папки сервера хранилища; пусто — хранилище их не перечисляет.</summary>
    Task<IReadOnlyList<string>> ListServerSharesAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<string>>([]);
}
