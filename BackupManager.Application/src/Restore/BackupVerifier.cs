/*
 * Downloads a backup archive from a storage target into a uniquely named temporary file and hashes
 * it while writing. It then checks the file in a fixed order: byte count against the size the
 * server reports, SHA-256 against the expected value when one is given, archive integrity through
 * the archive reader at structure-only or full level, and finally whether backup metadata is
 * present. Each passed stage adds a line to one step list, and every result returned carries that
 * list, so a failure shows how far the check got. Exceptions other than cancellation become a
 * failed result, and the temporary file is deleted on every exit.
 */
using BackupManager.Application.Formatting;
using BackupManager.Application.Streams;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Errors;
using BackupManager.Core.Model;
using Microsoft.Extensions.Logging;

namespace BackupManager.Application.Restore;

/// <summary>
/// Результат проверки резервной копии на сервере.
/// </summary>
public sealed record BackupCheckResult
{
    /// <summary>Копия цела и пригодна для восстановления.</summary>
    public required bool Success { get; init; }

    /// <summary>Итог одной фразой: сообщение пользователю или причина отказа.</summary>
    public required string Summary { get; init; }

    /// <summary>Что именно было сделано, по порядку — чтобы при отказе было видно, на каком шаге сбой.</summary>
    public IReadOnlyList<string> Steps { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Проверяет, что резервная копия на сервере скачивается целиком, цела и пригодна для восстановления, но не разворачивает её.
/// </summary>
public sealed class BackupVerifier
{
    private readonly IStorageProviderFactory _storageFactory;
    private readonly IArchiveReader _archiveReader;
    private readonly IAppPaths _paths;
    private readonly ILogger<BackupVerifier> _logger;
    /// <summary>
    /// Buffer size for the local file stream; the default is 1024 * 1024 = 1,048,576 bytes.
    /// </summary>
    private readonly int _bufferSize;

    public BackupVerifier(
        IStorageProviderFactory storageFactory,
        IArchiveReader archiveReader,
        IAppPaths paths,
        ILogger<BackupVerifier> logger,
        int bufferSize = 1024 * 1024)
    {
        _storageFactory = storageFactory;
        _archiveReader = archiveReader;
        _paths = paths;
        _logger = logger;
        _bufferSize = bufferSize;
    }

    /// <summary>
    /// Подключается к хранилищу, скачивает копию с сервера, сверяет её со сводкой в реестре, если та известна, и проверяет
    /// архив тем же читателем, что открывает его при восстановлении.
    /// </summary>
    /// <param name="storage">Хранилище, где лежит копия.</param>
    /// <param name="remoteArchivePath">Путь копии на сервере.</param>
    /// <param name="expectedSha256">Ожидаемая сумма SHA-256 копии; если не задана, сверка пропускается.</param>
    /// <param name="fullVerification">
    /// Сверять контрольные суммы всех файлов внутри архива, а не только читать каталог записей.</param>
    public async Task<BackupCheckResult> VerifyAsync(
        StorageTarget storage,
        string remoteArchivePath,
        string? expectedSha256,
        bool fullVerification,
        CancellationToken cancellationToken,
        string? archivePassword = null)
    {
        var steps = new List<string>();
        // The "N" format gives 32 hex digits without hyphens, so each call gets its own file name
        // and parallel verifications do not overwrite each other.
        var tempPath = Path.Combine(_paths.RestoreTempDirectory, $"verify-{Guid.NewGuid():N}.zip");

        try
        {
            // Creating a directory that already exists does nothing. FileMode.Create below would
            // fail if the directory were missing.
            Directory.CreateDirectory(_paths.RestoreTempDirectory);

            long expectedSize;
            string downloadedSha256;
            long downloadedBytes;

            // The provider's scope ends right after the download, so the connection is released
            // before the local archive checks run.
            await using (var provider = await _storageFactory.CreateAsync(storage, cancellationToken))
            {
                steps.Add($"Подключение к {storage.Host}:{storage.Port} — успешно");

                // A null file info counts as a missing backup. It is raised as a StorageException
                // carrying a user-facing message and a detail naming the path and host.
                var remoteFile = await provider.GetFileInfoAsync(remoteArchivePath, cancellationToken)
                    ?? throw new StorageException(
                        ErrorCategory.Input,
                        "Резервная копия не найдена на сервере. Возможно, она была удалена.",
                        $"Файл «{remoteArchivePath}» отсутствует на {storage.Host}:{storage.Port}.");

                expectedSize = remoteFile.SizeBytes;
                steps.Add($"Файл найден, размер на сервере: {FormatSize(expectedSize)}");

                await using (var localFile = new FileStream(
                                 tempPath, FileMode.Create, FileAccess.Write, FileShare.None,
                                 _bufferSize, FileOptions.Asynchronous))
                {
                    // Сумма считается по ходу записи, без повторного чтения файла с диска.
                    await using var hashing = new HashingWriteStream(localFile, true);

                    await provider.DownloadAsync(
                        remoteArchivePath,
                        hashing,
                        progress: null,
                        cancellationToken);

                    // The hash and the byte count are read only after the flush, so nothing still
                    // buffered is left out of them.
                    await hashing.FlushAsync(cancellationToken);
                    downloadedSha256 = hashing.GetHashHex();
                    downloadedBytes = hashing.BytesWritten;
                }
            }

            // The size check runs only when the server reported a positive size. For example,
            // 10,000,000 expected and 9,500,000 downloaded fails here, while a reported size of 0
            // skips the comparison.
            if (expectedSize > 0 && downloadedBytes != expectedSize)
            {
                var shortMessage = $"Копия скачана не полностью: получено {FormatSize(downloadedBytes)} " +
                                   $"из {FormatSize(expectedSize)}.";

                return Failure(steps, shortMessage);
            }

            steps.Add("Копия скачана полностью, размер совпал");

            if (!string.IsNullOrWhiteSpace(expectedSha256))
            {
                // The comparison ignores case, so upper-case and lower-case hex spellings of the
                // same hash match.
                if (!string.Equals(expectedSha256, downloadedSha256, StringComparison.OrdinalIgnoreCase))
                {
                    var mismatch = "Контрольная сумма не совпала: файл на сервере повреждён или изменён. " +
                                   $"Ожидалась {expectedSha256}, получена {downloadedSha256}.";

                    return Failure(steps, mismatch);
                }

                steps.Add("Контрольная сумма SHA-256 совпала");
            }
            else
            {
                steps.Add("Контрольная сумма для этой копии неизвестна — сверка пропущена");
            }

            var level = fullVerification
                ? ArchiveVerificationLevel.Full
                : ArchiveVerificationLevel.StructureOnly;

            // The downloaded temporary copy is checked with the same password that is later used
            // to open it.
            var archiveResult = await _archiveReader.VerifyAsync(tempPath, level, archivePassword,
                progress: null, cancellationToken);

            if (!archiveResult.Success)
            {
                var reason = "Архив не прошёл проверку: " + archiveResult.FailureReason;

                return Failure(steps, reason);
            }

            steps.Add(fullVerification
                ? "Архив открыт, контрольные суммы всех файлов внутри сверены"
                : "Архив открыт, каталог записей прочитан");

            // The archive is opened a second time only to read its metadata. Missing metadata is
            // recorded as a step and does not fail the check.
            await using (var openedArchive = await _archiveReader.OpenAsync(tempPath, archivePassword, cancellationToken))
            {
                var metadata = await openedArchive.ReadMetadataAsync(cancellationToken);

                steps.Add(metadata is null
                    ? "Сведения о копии (backup.json) в архиве отсутствуют — восстановление возможно, но без проверки по списку файлов"
                    : $"Сведения о копии: задание «{metadata.JobName}», файлов {metadata.FileCount}, " +
                      $"данных {FormatSize(metadata.TotalBytes)}");
            }

            _logger.LogInformation(
                "Проверка копии «{Archive}» завершена успешно, уровень {Level}", remoteArchivePath, level);

            return new BackupCheckResult
            {
                Success = true,
                Summary = "Копия проверена: файл цел и пригоден для восстановления.",
                Steps = steps
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than turned into a failed result; the finally block
            // still removes the temporary file.
            throw;
        }
        catch (BackupManagerException ex)
        {
            // Application exceptions are logged as warnings and reported through their user
            // message.
            _logger.LogWarning(ex, "Проверка копии «{Archive}» не пройдена", remoteArchivePath);

            return Failure(steps, ex.UserMessage);
        }
        catch (Exception ex)
        {
            // Any other exception is logged as an error, and its raw message goes into the
            // summary.
            _logger.LogError(ex, "Непредвиденная ошибка при проверке копии «{Archive}»", remoteArchivePath);

            return Failure(steps, "Непредвиденная ошибка при проверке: " + ex.Message);
        }
        finally
        {
            // If the failure happened before the file was created, DeleteTemp finds nothing to
            // delete.
            DeleteTemp(tempPath);
        }
    }

    /// <summary>
    /// The caller's list instance is reused, so the result holds exactly the steps completed before
    /// the failure.
    /// </summary>
    private static BackupCheckResult Failure(List<string> steps, string summary) => new()
    {
        Success = false,
        Summary = summary,
        Steps = steps
    };

    /// <summary>
    /// Only I/O and access errors are swallowed here; a file that cannot be deleted is left in
    /// place and logged as a warning.
    /// </summary>
    private void DeleteTemp(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Не удалось удалить временный файл проверки «{Path}»", path);
        }
    }

    private static string FormatSize(long bytes) => DisplayFormat.FormatSize(bytes);
}
