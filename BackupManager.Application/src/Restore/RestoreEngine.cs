using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BackupManager.Application.Streams;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Errors;
using BackupManager.Core.Events;
using BackupManager.Core.Model;
using BackupManager.Core.Security;
using BackupManager.Core.Storage;
using Microsoft.Extensions.Logging;

namespace BackupManager.Application.Restore;

/// <summary>
/// Восстановление данных из резервной копии.
/// </summary>
/// <remarks>
/// Источником может быть архив, хранящийся на удалённом носителе, либо уже готовый
/// архив на локальном диске (когда мастер ручного восстановления выбрал файл с диска).
/// </remarks>
public sealed class RestoreEngine
{
    private readonly IArchiveReader _archiveReader;
    private readonly IHistoryStore _history;
    private readonly INotificationDispatcher _notifications;
    private readonly IAppPaths _paths;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<RestoreEngine> _logger;
    private readonly int _bufferSize;
    private readonly IDatabaseBackup _databases;
    private readonly IStorageProviderFactory _storageFactory;

    /// <summary>Создаёт движок восстановления.</summary>
    public RestoreEngine(
        IStorageProviderFactory storageFactory,
        IArchiveReader archiveReader,
        IHistoryStore history,
        INotificationDispatcher notifications,
        IAppPaths paths,
        TimeProvider timeProvider,
        ILogger<RestoreEngine> logger,
        int bufferSize = 1024 * 1024,
        IDatabaseBackup? databases = null)
    {
        _storageFactory = storageFactory;
        _archiveReader = archiveReader;
        _history = history;
        _notifications = notifications;
        _paths = paths;
        _timeProvider = timeProvider;
        _logger = logger;
        _bufferSize = bufferSize;
        // When no database service is supplied, a placeholder is used, so _databases is never
        // null.
        _databases = databases ?? new UnavailableDatabaseBackup();
    }

    /// <summary>
    /// Выполняет восстановление.
    /// </summary>
    public async Task<RestoreResult> RestoreAsync(RestoreRequest request, IProgress<RestoreProgress>? progress, CancellationToken cancellationToken)
    {
        var startedAtUtc = _timeProvider.GetUtcNow();
        var archiveFileName = request.LocalArchivePath is not null
            ? Path.GetFileName(request.LocalArchivePath)
            : RemotePath.GetFileName(request.RemoteArchivePath!);
        var state = new RestoreState(request, startedAtUtc, archiveFileName, progress);

        _logger.LogInformation(
            "Запуск восстановления {RestoreId}: архив «{Archive}» в каталог «{Destination}»",
            request.RestoreId,
            archiveFileName,
            request.DestinationPath);

        // History and the failure and cancel notifications use CancellationToken.None, so the
        // final record is still written after the caller cancels. The start and success
        // notifications do use the caller's token, but SafePublishAsync swallows their failure.
        await SaveHistoryAsync(state, RestoreStatus.Running, CancellationToken.None);
        await SafePublishAsync(
            new RestoreStartedEvent
            {
                OccurredAtUtc = startedAtUtc,
                RestoreId = request.RestoreId,
                JobId = request.JobId,
                ArchiveFileName = archiveFileName,
                DestinationPath = request.DestinationPath,
            },
            cancellationToken);

        try
        {
            var result = await ExecuteAsync(state, cancellationToken);
            // The success status is saved before publishing. A publish failure cannot turn a
            // completed restore into a failed one, because SafePublishAsync never throws.
            await SaveHistoryAsync(state, result.Status, CancellationToken.None, result);
            await SafePublishAsync(
                new RestoreSucceededEvent
                {
                    OccurredAtUtc = result.CompletedAtUtc,
                    RestoreId = result.RestoreId,
                    JobId = request.JobId,
                    ArchiveFileName = archiveFileName,
                    DestinationPath = result.DestinationPath,
                    FilesRestored = result.FilesRestored,
                    FilesSkipped = result.FilesSkipped,
                    FilesOverwritten = result.FilesOverwritten,
                    Duration = result.Duration,
                },
                cancellationToken);
            return result;
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("Восстановление {RestoreId} отменено на фазе {Phase}", request.RestoreId, state.Phase);
            var cancelled = state.BuildResult(RestoreStatus.Cancelled, _timeProvider.GetUtcNow());
            await SaveHistoryAsync(state, RestoreStatus.Cancelled, CancellationToken.None, cancelled);
            await SafePublishAsync(
                new RestoreCancelledEvent
                {
                    OccurredAtUtc = _timeProvider.GetUtcNow(),
                    RestoreId = request.RestoreId,
                    JobId = request.JobId,
                    ArchiveFileName = archiveFileName,
                },
                CancellationToken.None);
            CleanupTemp(state);
            return cancelled;
        }
        catch (Exception exception)
        {
            // Unknown exceptions are mapped to Internal with a generic user message. Details go
            // only to the log.
            var category = exception is BackupManagerException known ? known.Category : ErrorCategory.Unknown;
            var message = exception is BackupManagerException typed
                ? typed.UserMessage
                : "При восстановлении произошла непредвиденная ошибка.";
            _logger.LogError(exception, "Восстановление {RestoreId} не выполнено на фазе {Phase}: {Category}", request.RestoreId, state.Phase, category);

            var failed = state.BuildResult(RestoreStatus.Failed, _timeProvider.GetUtcNow()) with
            {
                ErrorCategory = category,
                ErrorMessage = message,
                FailedPhase = state.Phase,
            };
            await SaveHistoryAsync(state, RestoreStatus.Failed, CancellationToken.None, failed);
            await SafePublishAsync(
                new RestoreFailedEvent
                {
                    OccurredAtUtc = _timeProvider.GetUtcNow(),
                    RestoreId = request.RestoreId,
                    JobId = request.JobId,
                    ArchiveFileName = archiveFileName,
                    Category = category,
                    Reason = message,
                },
                CancellationToken.None);
            CleanupTemp(state);
            return failed;
        }
    }

    private async Task<RestoreResult> ExecuteAsync(RestoreState state, CancellationToken cancellationToken)
    {
        var request = state.Request;
        var archives = BuildArchiveList(request);

        if (archives.Count > 1)
        {
            _logger.LogInformation(
                "Восстановление {RestoreId}: копия опирается на другие копии, будет извлечена цепочка из {Count} архивов",
                request.RestoreId,
                archives.Count);
        }

        // Архивы извлекаются по очереди в одну и ту же папку в порядке цепочки:
        // базовый, затем возрастающие дельты. Поверх уже извлечённого распаковывается
        // только изменённое — это и есть дельта. Извлечённые пути и переименования копятся между архивами.
        for (var i = 0; i < archives.Count; i++)
        {
            var source = archives[i];
            _logger.LogInformation(
                "Восстановление {RestoreId}: архив {Index} из {Count} — «{Archive}»",
                request.RestoreId,
                i + 1,
                archives.Count,
                source.Name);

            await RestoreSingleArchiveAsync(state, source, cancellationToken);
        }

        // Базы данных возвращаются после файлов: их дампы извлекаются из архива вместе с файлами.
        if (request.Databases is not null)
        {
            await RestoreDatabasesAsync(state, request.Databases, cancellationToken);
        }

        state.SetPhase(RestorePhase.Completed);
        // Any warning, including a KeepBoth rename or a timestamp that could not be set,
        // downgrades the status to SucceededWithWarnings.
        var status = state.FilesFailed > 0 || state.Warnings.Count > 0 ? RestoreStatus.SucceededWithWarnings : RestoreStatus.Succeeded;

        _logger.LogInformation(
            "Восстановление {RestoreId} завершено: восстановлено {Restored}, пропущено {Skipped}, перезаписано {Overwritten}, с ошибкой {Failed}",
            state.Request.RestoreId,
            state.FilesRestored,
            state.FilesSkipped,
            state.FilesOverwritten,
            state.FilesFailed);

        return state.BuildResult(status, _timeProvider.GetUtcNow());
    }

    /// <summary>Возвращает базы копии на сервер.</summary>
    private async Task RestoreDatabasesAsync(RestoreState state, DatabaseRestoreRequest request, CancellationToken cancellationToken)
    {
        // Metadata comes from the last archive read in the chain. Its database list is the one
        // used.
        var databases = state.Metadata?.Databases ?? Array.Empty<DatabaseDumpMetadata>();
        if (databases.Count == 0)
        {
            // Запрошен возврат баз, а копия их не содержит.
            throw new ConfigurationException(
                "В этой копии нет баз данных — возвращать на сервер нечего. Файлы копии извлечены в папку.",
                "Метаданные копии «" + state.ArchiveFileName + "» не содержат списка баз.",
                null);
        }

        // При своём имени базу можно вернуть только одну — иначе баз становится две.
        if (!string.IsNullOrWhiteSpace(request.TargetName) && databases.Count > 1)
        {
            throw new ConfigurationException(
                $"В копии {databases.Count} баз, а восстановить можно только одну базу под выбранным именем «{request.TargetName}». "
                    + "Выберите «Поверх существующих баз» или восстанавливайте базы по одной из копий каждой базы.",
                $"Копия «{state.ArchiveFileName}»: баз {databases.Count}, TargetName «{request.TargetName}».",
                null);
        }

        state.SetPhase(RestorePhase.RestoringDatabases);
        foreach (var database in databases)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // База могла идти в папку копии под другим именем, если рядом уже лежал одноимённый файл.
            var dumpPath = Path.GetFullPath(Path.Combine(state.Request.DestinationPath, database.ArchivePath
                .Replace('/', Path.DirectorySeparatorChar)));
            if (state.KeptBoth.TryGetValue(dumpPath, out var keptBoth))
            {
                dumpPath = keptBoth;
            }

            // A dump that was skipped because a file with that name already existed is not in
            // ExtractedPaths. Restoring the stale file on disk is refused; the restore fails with
            // a validation error instead.
            if (!state.ExtractedPaths.Contains(dumpPath))
            {
                throw new BackupManagerException(
                    ErrorCategory.Configuration,
                    "Файл базы «" + database.Name + "» не извлечён из копии: в папке уже лежал файл с тем же именем, а перезапись выключена. "
                        + "Выберите пустую папку или включите перезапись и повторите восстановление.",
                    $"«{dumpPath}» нет среди извлечённых этим восстановлением ({state.ExtractedPaths.Count} файлов).",
                    null);
            }

            // The order of precedence is: an explicit TargetName wins, then ReplaceExisting keeps
            // the original name, and otherwise NameSuffix is appended. For example, "sales" with
            // suffix "_restored" becomes "sales_restored".
            var targetName = !string.IsNullOrWhiteSpace(request.TargetName)
                ? request.TargetName.Trim()
                : request.ReplaceExisting
                    ? database.Name
                    : database.Name + request.NameSuffix;

            state.CurrentFile = targetName;
            state.Report(state.Processed, state.BytesProcessed, state.BytesProcessed, state.TotalBytes, targetName);

            _logger.LogInformation(
                "Восстановление {RestoreId}: база «{Database}» → «{Target}» на {Server}{Replace}",
                state.Request.RestoreId,
                database.Name,
                targetName,
                request.Server.Describe(),
                request.ReplaceExisting ? " с заменой существующей" : string.Empty);

            await _databases.RestoreAsync(request.Server, database, dumpPath, targetName, request.ReplaceExisting, cancellationToken);
        }
    }

    /// <summary>
    /// Собирает список архивов для восстановления.
    /// </summary>
    /// <remarks>
    /// Готовый локальный архив (<see cref="RestoreRequest.LocalArchivePath"/>) используется как есть.
    /// Иначе, если задана цепочка копий (<see cref="RestoreRequest.ChainArchivePaths"/>),
    /// архивы извлекаются все, по порядку: базовый, затем дельты по возрастанию номера.
    /// Иначе источник — один удалённый архив (<see cref="RestoreRequest.RemoteArchivePath"/>).
    /// </remarks>
    private static IReadOnlyList<ArchiveSource> BuildArchiveList(RestoreRequest request)
    {
        if (request.LocalArchivePath is not null)
        {
            // Готовый архив на диске; удалённый путь и контрольная сумма здесь не нужны.
            return new[]
            {
                new ArchiveSource(request.LocalArchivePath, RemotePath: null, Name: Path.GetFileName(request.LocalArchivePath)),
            };
        }

        if (request.ChainArchivePaths.Count > 0)
        {
            return request.ChainArchivePaths
                .Select(path => new ArchiveSource(LocalPath: null, RemotePath: path, Name: RemotePath.GetFileName(path)))
                .ToList();
        }

        return new[]
        {
            new ArchiveSource(LocalPath: null, RemotePath: request.RemoteArchivePath!, Name: RemotePath.GetFileName(request.RemoteArchivePath!)),
        };
    }

    /// <summary>
    /// Извлекает один архив в каталог назначения, дополняя его состояние.
    /// Вызывается по одному разу на каждый архив цепочки — так копия дельт
    /// накладывается поверх базовой копии в одну и ту же папку.
    /// Архив берётся с диска как есть или скачивается с хранилища во временный файл,
    /// который удаляется после извлечения.
    /// </summary>
    private async Task RestoreSingleArchiveAsync(RestoreState state, ArchiveSource archive, CancellationToken cancellationToken)
    {
        var request = state.Request;

        state.SetPhase(RestorePhase.Preparing);
        string? downloadedSha = null;
        if (archive.LocalPath is { } localPath)
        {
            if (!File.Exists(localPath))
            {
                throw new ConfigurationException(
                    $"Файл резервной копии «{localPath}» не найден.",
                    $"Восстановление {request.RestoreId}: LocalArchivePath «{localPath}» отсутствует на диске.",
                    null);
            }

            // Готовый архив живёт на диске — скачивание и временный файл не нужны.
            state.TempArchivePath = localPath;
            // OwnsTempArchive is false for a user's local file, so CleanupTemp never deletes it.
            // It must be set on every archive, because the state is shared across the chain.
            state.OwnsTempArchive = false;
            state.ArchiveSizeBytes = new FileInfo(localPath).Length;
            state.DownloadedBytes = state.ArchiveSizeBytes;
        }
        else
        {
            if (request.Storage is null)
            {
                throw new ConfigurationException(
                    "Не указано ни хранилище, ни локальный файл копии — восстанавливать нечего.",
                    $"Восстановление {request.RestoreId}: Storage и LocalArchivePath одновременно пусты.",
                    null);
            }

            // This is set before downloading, so a failure mid-download still lets CleanupTemp
            // delete the partial temp file.
            state.OwnsTempArchive = true;
            downloadedSha = await DownloadAsync(state, request.Storage, archive.RemotePath!, cancellationToken);
        }

        // Контрольная сумма сверяется после скачивания, до разбора архива.
        // Ожидаемая сумма относится только к архиву RemoteArchivePath; у остальных
        // архивов цепочки проверяется только размер.
        state.SetPhase(RestorePhase.ValidatingArchive);
        if (archive.LocalPath is null)
        {
            VerifyDownloadedSize(state, archive.RemotePath!);
        }

        // Only the archive whose remote path equals RemoteArchivePath is compared with
        // ExpectedSha256. Chain members are checked by size alone, and local files are not hashed
        // at all, because downloadedSha stays null for them.
        var expectedForThis = string.Equals(archive.RemotePath, request.RemoteArchivePath, StringComparison.Ordinal)
            ? request.ExpectedSha256
            : null;

        if (request.Options.VerifyChecksum
            && downloadedSha is not null
            && expectedForThis is not null)
        {
            if (!string.Equals(expectedForThis, downloadedSha, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArchiveException(
                    "Контрольная сумма скачанного архива не совпала: файл повреждён или изменён.",
                    $"Ожидалась SHA-256 {expectedForThis}, получено {downloadedSha} для «{archive.RemotePath}».",
                    null);
            }

            _logger.LogInformation("Контрольная сумма скачанного архива совпала: {Sha}", downloadedSha);
        }

        await VerifyArchiveAsync(state, cancellationToken);

        state.SetPhase(RestorePhase.ReadingMetadata);
        // The archive is opened only after checksum and verification have passed, so metadata is
        // never read from a file that failed them.
        await using (var handle = await _archiveReader.OpenAsync(state.TempArchivePath!, state.Request.ArchivePassword, cancellationToken))
        {
            state.Metadata = await handle.ReadMetadataAsync(cancellationToken);

            state.SetPhase(RestorePhase.Extracting);
            await ExtractAsync(state, handle, cancellationToken);
        }

        state.SetPhase(RestorePhase.CleaningUp);
        CleanupTemp(state);
    }

    private async Task<string> DownloadAsync(RestoreState state, StorageTarget storage, string remoteArchivePath, CancellationToken cancellationToken)
    {
        var request = state.Request;
        Directory.CreateDirectory(_paths.RestoreTempDirectory);
        // The temp name combines the RestoreId in N format with the remote file's base name. Chain
        // archives with different names therefore get different files, and each is deleted after
        // its own extraction.
        state.TempArchivePath = Path.Combine(
            _paths.RestoreTempDirectory,
            $"{request.RestoreId:N}-{Path.GetFileNameWithoutExtension(RemotePath.GetFileName(remoteArchivePath))}.zip");

        await using var provider = await _storageFactory.CreateAsync(storage, cancellationToken);

        var info = await provider.GetFileInfoAsync(remoteArchivePath, cancellationToken)
            ?? throw new StorageException(
                ErrorCategory.Input,
                "Резервная копия не найдена на сервере. Возможно, она была удалена.",
                $"Файл «{remoteArchivePath}» отсутствует на {storage.Host}:{storage.Port}.",
                null);

        state.ArchiveSizeBytes = info.SizeBytes;
        state.SetPhase(RestorePhase.Downloading);

        await using var targetFile = new FileStream(state.TempArchivePath, FileMode.Create, FileAccess.Write, FileShare.None, _bufferSize, FileOptions.Asynchronous);
        // SHA-256 считается по мере записи скачиваемых байт — отдельный проход по файлу не нужен.
        await using var hashing = new HashingWriteStream(targetFile, true);

        var transferProgress = new Progress<TransferProgress>(p =>
            state.Report(0, 0, p.BytesTransferred, info.SizeBytes));

        await provider.DownloadAsync(remoteArchivePath, hashing, transferProgress, cancellationToken);
        // The hash stream is flushed before reading the hash and BytesWritten, so buffered bytes
        // are counted.
        await hashing.FlushAsync(cancellationToken);

        var downloadedSha = hashing.GetHashHex();
        state.DownloadedBytes = hashing.BytesWritten;
        return downloadedSha;
    }

    private async Task VerifyArchiveAsync(RestoreState state, CancellationToken cancellationToken)
    {
        if (!state.Request.Options.VerifyArchive)
        {
            return;
        }

        var level = state.Request.Options.FullVerification
            ? ArchiveVerificationLevel.Full
            : ArchiveVerificationLevel.StructureOnly;

        var transferProgress = new Progress<TransferProgress>(p =>
            state.Report(0, 0, p.BytesTransferred, state.ArchiveSizeBytes));

        var result = await _archiveReader.VerifyAsync(state.TempArchivePath!, level, state.Request.ArchivePassword, transferProgress, cancellationToken);
        if (!result.Success)
        {
            throw new ArchiveException(
                "Архив не прошёл проверку, восстановление остановлено: " + result.FailureReason,
                $"Проверка «{state.TempArchivePath}» уровня {level}: {result.FailureReason}",
                null);
        }
    }

    /// <summary>
    /// Убеждается, что скачанный файл совпадает по размеру с размером файла в хранилище.
    /// </summary>
    private void VerifyDownloadedSize(RestoreState state, string remoteArchivePath)
    {
        var actualSize = new FileInfo(state.TempArchivePath!).Length;
        // A size of zero reported by storage disables this check, so an empty or unknown remote
        // size never fails here.
        if (state.ArchiveSizeBytes > 0 && actualSize != state.ArchiveSizeBytes)
        {
            throw new StorageException(
                ErrorCategory.Network,
                "Архив скачан не полностью: размер файла не совпал с размером на сервере.",
                $"Скачано {actualSize} байт, на сервере {state.ArchiveSizeBytes} байт "
                    + $"для «{remoteArchivePath}».",
                null);
        }
    }

    private async Task ExtractAsync(RestoreState state, IArchiveHandle handle, CancellationToken cancellationToken)
    {
        var destination = Path.GetFullPath(state.Request.DestinationPath);
        try
        {
            Directory.CreateDirectory(destination);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new BackupManagerException(
                ErrorCategory.Configuration,
                "Каталог восстановления недоступен для записи.",
                $"Создание каталога «{destination}» не удалось: {exception.GetType().Name}: {exception.Message}",
                exception);
        }

        // Записи отбираются и их пути проверяются до извлечения: запись с небезопасным
        // путём останавливает восстановление прежде, чем на диск попадёт хоть один файл.
        // Общий размер отобранных записей нужен для прогресса.
        var entriesToRestore = handle.Entries
            .Where(e => !e.IsDirectory)
            .Where(e => !string.Equals(e.Name, "backup.json", StringComparison.OrdinalIgnoreCase))
            .ToList();

        var resolved = new List<(ArchiveEntryInfo Entry, string TargetPath)>(entriesToRestore.Count);
        // Every path is resolved before anything is written. One unsafe entry name aborts the
        // whole archive with nothing extracted from it, instead of failing after part of the tree
        // is on disk.
        foreach (var entry in entriesToRestore)
        {
            if (!SafeArchivePath.TryResolve(destination, entry.Name, out var target, out var reason))
            {
                throw new UnsafeArchiveEntryException(entry.Name, destination);
            }

            resolved.Add((entry, target));
        }

        // TotalFiles and TotalBytes are reset per archive, while BytesProcessed keeps growing
        // across the chain. On the second archive the reported progress can therefore exceed the
        // total.
        state.TotalFiles = resolved.Count;
        state.TotalBytes = resolved.Sum(p => p.Entry.SizeBytes);

        foreach (var (entry, originalTarget) in resolved)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Если предыдущий архив цепочки положил этот файл рядом под другим именем — пишем туда же.
            var targetPath = state.KeptBoth.TryGetValue(originalTarget, out var keptPath) ? keptPath : originalTarget;

            state.CurrentFile = entry.Name;

            // Paths written by an earlier archive of the chain are always overwritten, even with
            // overwrite off. That is how a later delta replaces the base version of a file.
            var alreadyExtracted = state.ExtractedPaths.Contains(targetPath);
            // KeepBoth applies only when overwrite is off and this restore has not already written
            // the path. The renamed path goes into KeptBoth under the original target, so later
            // archives of the chain and the database step find the file under its new name.
            if (File.Exists(targetPath) && !state.Request.Options.Overwrite && !alreadyExtracted && state.Request.Options.KeepBoth)
            {
                // Файл уже существует — восстановленный кладётся рядом, с меткой даты восстановления.
                targetPath = KeepBothPath(originalTarget, _timeProvider.GetUtcNow());
                state.KeptBoth[originalTarget] = targetPath;
                state.Warnings.Add("Файл уже существует, восстановленный положен рядом: " + Path.GetFileName(targetPath));
            }

            // After a KeepBoth rename this check normally fails, because KeepBothPath returns a
            // name that does not exist yet. Without KeepBoth, an existing file that this restore
            // did not write is skipped and counted as skipped, not as processed.
            if (File.Exists(targetPath) && !state.Request.Options.Overwrite && !alreadyExtracted)
            {
                state.FilesSkipped++;
                state.Warnings.Add("Файл уже существует и не был перезаписан: " + entry.Name);
                state.Report(state.Processed, state.BytesProcessed, state.BytesProcessed, state.TotalBytes, entry.Name);
                continue;
            }

            // Перезаписанным считается только файл, существовавший до восстановления:
            // файл, положенный более старым архивом цепочки, не в счёт.
            var replacing = File.Exists(targetPath) && !alreadyExtracted;

            try
            {
                await ExtractEntryAsync(state, handle, entry, targetPath, cancellationToken);

                // Только успешно извлечённый путь идёт в «уже извлечённые»: следующая копия
                // цепочки может законно заменить его более свежей версией.
                if (state.ExtractedPaths.Add(targetPath))
                {
                    state.FilesRestored++;
                }

                if (replacing)
                {
                    state.FilesOverwritten++;
                }
            }
            catch (OperationCanceledException)
            {
                // The partially written file is removed before the cancellation propagates, so no
                // truncated file is left at the target path; a file never opened is left as it was.
                if (state.TargetOpened) TryDeleteFile(targetPath);
                throw;
            }
            catch (Exception exception) when (
                exception is IOException
                    or UnauthorizedAccessException
                    or InvalidDataException)
            {
                // Повреждённый или неподдерживаемый поток даёт InvalidDataException.
                // Сбой одного файла не валит всё восстановление: файл считается не восстановленным.
                state.FilesFailed++;
                state.Warnings.Add("Не удалось восстановить «" + entry.Name + "»: " + exception.GetType().Name + ": " + exception.Message);

                _logger.LogError(
                    exception,
                    "Восстановление {RestoreId}: файл {Entry} не восстановлен",
                    state.Request.RestoreId,
                    entry.Name);

                // A failed file is deleted rather than left partly written; one whose entry could
                // not even be opened was never touched and stays. It is not added to
                // ExtractedPaths, so a later archive of the chain treats any file still at that
                // path as pre-existing.
                if (state.TargetOpened) TryDeleteFile(targetPath);
            }

            // Processed counts skipped files apart from this line, because skipped files report
            // progress and continue earlier. Failed and restored files both reach here.
            state.Processed++;
            state.Report(state.Processed, state.BytesProcessed, state.BytesProcessed, state.TotalBytes, entry.Name);
        }
    }

    /// <summary>
    /// Отказывается продолжать восстановление, если каталог назначения содержит ссылку
    /// (симлинк, точку соединения) — запись могла бы уйти куда-то наружу.
    /// </summary>
    /// <remarks>
    /// Проверяются сам файл назначения и все его каталоги вплоть до каталога восстановления
    /// (сам он не проверяется). Смотрится только атрибут <see cref="System.IO.FileAttributes.ReparsePoint"/>,
    /// без запроса целевого пути у файловой системы. Выход за пределы каталога восстановления
    /// отсекается <see cref="SafeArchivePath"/> раньше.
    /// </remarks>
    private static void EnsureNoLinks(RestoreState state, string directory, string targetPath)
    {
        var destination = Path.GetFullPath(state.Request.DestinationPath).TrimEnd(Path.DirectorySeparatorChar);
        // A reparse point on the target file itself is caught too. Opening it with FileMode.Create
        // would write through the link.
        string? linkedPath = File.Exists(targetPath) && File.GetAttributes(targetPath).HasFlag(FileAttributes.ReparsePoint)
            ? targetPath
            : null;

        // The walk starts at the file's directory and climbs parents until the path length is no
        // longer than the destination. The restore folder itself is never checked. Missing
        // directories are skipped, because CreateDirectory has not yet run for them.
        for (var directoryInfo = new DirectoryInfo(directory); linkedPath is null && directoryInfo is not null; directoryInfo = directoryInfo.Parent)
        {
            // Проход заканчивается на каталоге восстановления.
            if (directoryInfo.FullName.TrimEnd(Path.DirectorySeparatorChar).Length <= destination.Length)
            {
                break;
            }

            if (directoryInfo.Exists && directoryInfo.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                linkedPath = directoryInfo.FullName;
            }
        }

        if (linkedPath is not null)
        {
            throw new BackupManagerException(
                ErrorCategory.Configuration,
                "В папке восстановления есть ссылка или точка соединения — восстановление остановлено: запись могла уйти за пределы папки.",
                $"«{linkedPath}» — ссылка (reparse point) внутри каталога восстановления «{destination}».",
                null);
        }
    }

    private async Task ExtractEntryAsync(RestoreState state, IArchiveHandle handle, ArchiveEntryInfo entry, string targetPath, CancellationToken cancellationToken)
    {
        state.TargetOpened = false;
        var directory = Path.GetDirectoryName(targetPath);
        if (!string.IsNullOrEmpty(directory))
        {
            // Ссылки проверяются до создания каталогов: Directory.CreateDirectory прошёл бы
            // по ссылке, и запись ушла бы за пределы папки.
            EnsureNoLinks(state, directory, targetPath);
            Directory.CreateDirectory(directory);
        }

        var buffer = ArrayPool<byte>.Shared.Rent(_bufferSize);
        try
        {
            await using (var source = handle.OpenEntry(entry.Name))
            await using (var destination = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 1, FileOptions.Asynchronous))
            {
                state.TargetOpened = true;
                while (true)
                {
                    // A pool may return a larger array than requested, so reads are capped at
                    // _bufferSize.
                    var read = await source.ReadAsync(buffer.AsMemory(0, _bufferSize), cancellationToken);
                    if (read == 0)
                    {
                        break;
                    }

                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    state.BytesProcessed += read;
                }
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }

        if (state.Request.Options.PreserveTimestamps)
        {
            try
            {
                // The timestamp is set after the stream is closed. Otherwise, disposing the stream
                // could overwrite it with the current write time.
                File.SetLastWriteTimeUtc(targetPath, entry.LastWriteTimeUtc.UtcDateTime);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentOutOfRangeException)
            {
                // Дата из архива может не поддерживаться файловой системой — файл остаётся целым,
                // об этом только предупреждаем.
                state.Warnings.Add($"Не удалось восстановить дату изменения файла «{entry.Name}»: {exception.Message}");
            }
        }
    }

    private void CleanupTemp(RestoreState state)
    {
        if (state.TempArchivePath is not null && state.OwnsTempArchive)
        {
            TryDeleteFile(state.TempArchivePath);
        }
    }

    private void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("Не удалось удалить файл {Path}: {Message}", path, exception.Message);
        }
    }

    /// <summary>
    /// Сохраняет запись в историю восстановлений; сбой записи только журналируется.
    /// </summary>
    private async Task SaveHistoryAsync(
        RestoreState state,
        RestoreStatus status,
        CancellationToken cancellationToken,
        RestoreResult? result = null)
    {
        try
        {
            var record = new RestoreRecord
            {
                RestoreId = state.Request.RestoreId,
                BackupId = state.Metadata?.BackupId,
                JobId = state.Request.JobId ?? state.Metadata?.JobId,
                ArchiveFileName = state.ArchiveFileName,
                StartedAtUtc = state.StartedAtUtc,
                CompletedAtUtc = status == RestoreStatus.Running ? null : result?.CompletedAtUtc ?? _timeProvider.GetUtcNow(),
                DestinationPath = state.Request.DestinationPath,
                Status = status,
                FilesRestored = state.FilesRestored,
                FilesSkipped = state.FilesSkipped,
                FilesOverwritten = state.FilesOverwritten,
                FilesFailed = state.FilesFailed,
                BytesRestored = state.BytesProcessed,
                ErrorCategory = result?.ErrorCategory,
                ErrorMessage = result?.ErrorMessage,
                Warnings = result?.Warnings ?? Array.Empty<string>(),
            };

            await _history.SaveRestoreAsync(record, cancellationToken);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Не удалось записать историю восстановления {RestoreId}", state.Request.RestoreId);
        }
    }

    /// <summary>
    /// Ставит уведомление в очередь, не допуская, чтобы сбой постановки
    /// прервал уже идущее или завершённое восстановление.
    /// </summary>
    private async Task SafePublishAsync(NotificationEvent notificationEvent, CancellationToken cancellationToken)
    {
        try
        {
            await _notifications.PublishAsync(notificationEvent, cancellationToken);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Не удалось поставить уведомление {Kind} в очередь", notificationEvent.Kind);
        }
    }

    /// <summary>
    /// Подбирает имя для восстановленного файла, чтобы положить его рядом с существующим,
    /// не удаляя его.
    /// </summary>
    internal static string KeepBothPath(string path, DateTimeOffset restoredAt)
    {
        var directory = Path.GetDirectoryName(path) ?? string.Empty;
        var name = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        // The stamp uses local time and the day.month format, so restores on the same day collide
        // and fall into the numbered suffixes.
        var stamp = restoredAt.ToLocalTime().ToString("dd.MM", CultureInfo.InvariantCulture);

        var candidate = Path.Combine(directory, $"{name} (восстановлено {stamp}){extension}");
        // The first clash gets a " (2)" suffix, then " (3)", and so on, until the name is unused.
        // For example, "a (восстановлено 05.03).txt" becomes "a (восстановлено 05.03) (2).txt".
        for (var attempt = 2; File.Exists(candidate); attempt++)
        {
            candidate = Path.Combine(directory, $"{name} (восстановлено {stamp}) ({attempt}){extension}");
        }

        return candidate;
    }

    /// <summary>Один архив в цепочке — источник для извлечения файлов.</summary>
    /// <param name="LocalPath">Локальный путь к архиву (если он уже лежит на диске).</param>
    /// <param name="RemotePath">Путь архива на удалённом хранилище (если его нужно скачать).</param>
    /// <param name="Name">Имя файла архива — для журнала и предупреждений.</param>
    private readonly record struct ArchiveSource(string? LocalPath, string? RemotePath, string Name);

    /// <summary>Состояние, разделяемое между фазами одного восстановления.</summary>
    private sealed class RestoreState
    {
        /// <summary>Извлечённые этим восстановлением пути, с учётом уже занятых имён.</summary>
        public HashSet<string> ExtractedPaths { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Whether the current entry's target file was opened for writing.</summary>
        public bool TargetOpened { get; set; }

        /// <summary>
        /// Исходный путь → путь, под которым восстановленный файл положен рядом с существующим;
        /// общий для всей цепочки.
        /// </summary>
        public Dictionary<string, string> KeptBoth { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Предупреждения, копятся по цепочке и попадают в итог
        /// (не пуст → статус «успешно с предупреждениями»).</summary>
        public List<string> Warnings { get; } = new();

        private readonly IProgress<RestoreProgress>? _progress;
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        /// <summary>
        /// Временный архив удаляется в конце; готовый локальный архив пользователя
        /// (<see cref="ArchiveSource.LocalPath"/>) временным не является — его трогать
        /// нельзя, он вообще не наш.
        /// </summary>
        public bool OwnsTempArchive { get; set; } = true;

        public RestoreState(RestoreRequest request, DateTimeOffset startedAtUtc, string archiveFileName, IProgress<RestoreProgress>? progress)
        {
            Request = request;
            StartedAtUtc = startedAtUtc;
            ArchiveFileName = archiveFileName;
            _progress = progress;
        }

        public RestoreRequest Request { get; }

        public DateTimeOffset StartedAtUtc { get; }

        public string ArchiveFileName { get; }

        public RestorePhase Phase { get; private set; }

        public string? TempArchivePath { get; set; }

        public long ArchiveSizeBytes { get; set; }

        public long DownloadedBytes { get; set; }

        public BackupMetadata? Metadata { get; set; }

        public long TotalFiles { get; set; }

        public long TotalBytes { get; set; }

        public long Processed { get; set; }

        public long BytesProcessed { get; set; }

        public long FilesRestored { get; set; }

        public long FilesSkipped { get; set; }

        public long FilesOverwritten { get; set; }

        public long FilesFailed { get; set; }

        public string? CurrentFile { get; set; }

        public void SetPhase(RestorePhase phase)
        {
            Phase = phase;
            // A phase change reports the extraction counters as transferred/total. During download
            // and verify, the callbacks report their own values instead.
            Report(Processed, BytesProcessed, BytesProcessed, TotalBytes);
        }

        public void Report(long filesProcessed, long bytesProcessed, long transferred, long total, string? currentFile = null)
        {
            if (_progress is null)
            {
                return;
            }

            var elapsedSeconds = _stopwatch.Elapsed.TotalSeconds;
            // Speed is the average over the whole restore since the state was created, not a
            // recent rate. The estimated time is shown only above 1 byte per second and while
            // bytes remain.
            var speed = elapsedSeconds > 0 ? transferred / elapsedSeconds : 0;

            var remaining = total - transferred;
            var eta = speed > 1 && remaining > 0 ? TimeSpan.FromSeconds(remaining / speed) : (TimeSpan?)null;

            _progress.Report(new RestoreProgress
            {
                RestoreId = Request.RestoreId,
                Phase = Phase,
                ArchiveFileName = ArchiveFileName,
                CurrentFile = currentFile ?? CurrentFile,
                FilesProcessed = filesProcessed,
                TotalFiles = TotalFiles,
                BytesProcessed = transferred,
                TotalBytes = total,
                BytesPerSecond = speed,
                Eta = eta,
            });
        }

        public RestoreResult BuildResult(RestoreStatus status, DateTimeOffset completedAt)
        {
            return new RestoreResult
            {
                RestoreId = Request.RestoreId,
                Status = status,
                StartedAtUtc = StartedAtUtc,
                CompletedAtUtc = completedAt,
                ArchiveFileName = ArchiveFileName,
                DestinationPath = Request.DestinationPath,
                FilesRestored = FilesRestored,
                FilesSkipped = FilesSkipped,
                FilesOverwritten = FilesOverwritten,
                FilesFailed = FilesFailed,
                BytesRestored = BytesProcessed,
                Metadata = Metadata,
                Warnings = Warnings.ToList(),
            };
        }
    }
}
