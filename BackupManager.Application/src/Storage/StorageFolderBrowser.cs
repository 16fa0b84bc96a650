using BackupManager.Core.Abstractions;
using BackupManager.Core.Errors;
using BackupManager.Core.Ipc;
using BackupManager.Core.Model;
using BackupManager.Core.Storage;
using Microsoft.Extensions.Logging;

namespace BackupManager.Application.Storage;

/// <summary>
/// Обзор папок на хранилище — выбор корня без ручного ввода пути.
/// </summary>
/// <remarks>
/// Ходит в корень хранилища целиком, даже если корень конкретной задачи уже есть:
/// выбирать его нужно именно при настройке, когда его ещё никакая задача не задала.
/// </remarks>
public sealed class StorageFolderBrowser
{
    private readonly IStorageProviderFactory _storageFactory;
    private readonly ILogger<StorageFolderBrowser> _logger;

    public StorageFolderBrowser(IStorageProviderFactory storageFactory, ILogger<StorageFolderBrowser> logger)
    {
        _storageFactory = storageFactory;
        _logger = logger;
    }

    /// <summary>Список папок и архивов по пути на хранилище от его корня.</summary>
    public async Task<StorageFolderListing> ListAsync(StorageTarget storage, string path, CancellationToken cancellationToken)
    {
        var folder = RemotePath.Normalize(path);
        try
        {
            // Opened against the whole storage, not the job root, so any folder can be browsed and
            // picked.
            await using var provider = await _storageFactory.CreateAsync(WholeStorage(storage), cancellationToken).ConfigureAwait(false);

            // Несуществующая папка — не пустой список, а честная причина: иначе
            // выбор выглядел бы успешным с корнем, которого на хранилище нет.
            var folderExists = folder == "/"
                || await provider.DirectoryExistsAsync(folder, cancellationToken).ConfigureAwait(false);
            // Root is assumed to exist and is not checked; any other path must exist before it is
            // listed.
            if (!folderExists)
            {
                return StorageFolderListing.Failure(folder, "Папки «" + folder + "» на хранилище нет.");
            }

            // Folders and files are both sorted case-insensitively in the current culture,
            // matching how users read names.
            var folders = await provider.ListDirectoriesAsync(folder, cancellationToken).ConfigureAwait(false);
            var files = await provider.ListFilesAsync(folder, cancellationToken).ConfigureAwait(false);

            return new StorageFolderListing
            {
                Success = true,
                Path = folder,
                Folders = folders.Select(RemotePath.GetFileName).OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase).ToList(),
                Files = files
                    .OrderBy(file => file.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(file => new StorageFileEntry(file.Name, file.SizeBytes, file.ModifiedUtc))
                    .ToList()
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure except cancellation is logged and returned as a failed listing rather
            // than thrown.
            _logger.LogError(ex, "Обзор папки {Path} на {Host} не удался", folder, storage.Host);
            return StorageFolderListing.Failure(folder, Describe(ex));
        }
    }

    /// <summary>Создаёт папку внутри <paramref name="parentPath"/> и возвращает обзор родителя с ней.</summary>
    public async Task<StorageFolderListing> CreateAsync(StorageTarget storage, string parentPath, string name, CancellationToken cancellationToken)
    {
        var parent = RemotePath.Normalize(parentPath);
        var folderName = name.Trim();
        // Only a single path segment is allowed; separators, "." and ".." could create or reach a
        // folder outside the parent.
        if (folderName.Length == 0
            || folderName.IndexOfAny(['/', '\\']) >= 0
            || folderName is "." or "..")
        {
            return StorageFolderListing.Failure(parent, "Имя папки «" + name + "» недопустимо: нужно имя без разделителей пути.");
        }

        try
        {
            await using var provider = await _storageFactory.CreateAsync(WholeStorage(storage), cancellationToken).ConfigureAwait(false);
            // Ensure rather than create: a folder that already exists is not an error.
            await provider.EnsureDirectoryAsync(RemotePath.Combine(parent, folderName), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Создание папки {Name} в {Parent} на {Host} не удалось", folderName, parent, storage.Host);
            return StorageFolderListing.Failure(parent, Describe(ex));
        }

        // On success the parent is re-listed so the caller sees the new folder in place; this runs
        // outside the try block because ListAsync handles its own failures.
        return await ListAsync(storage, parent, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Хранилище без привязки к задаче: обзор идёт по всему корню, иначе открытый
    /// заранее <c>RemoteRootPath</c> делал бы выбираемой только уже выбранную папку.
    /// </summary>
    private static StorageTarget WholeStorage(StorageTarget storage) =>
        storage with { RemoteRootPath = "/" };

    private static string Describe(Exception ex) => ex is BackupManagerException managed
        ? managed.UserMessage
        : "Не удалось получить список папок: " + ex.Message;
}
