/*
 * Opens and verifies ZIP backups. Without a password, OpenAsync first scans the entries with
 * SharpZipLib and refuses an encrypted archive; otherwise it wraps System.IO.Compression's
 * ZipArchive in a handle. With a password it opens a SharpZipLib ZipFile instead. VerifyAsync
 * opens the archive through OpenAsync, turning an ArchiveException into a failed result, then
 * requires a backup.json entry. For a full check it opens the file a second time on a pool thread:
 * an unencrypted archive is decompressed entry by entry against the catalogue's size and CRC-32,
 * while an encrypted one goes through SharpZipLib's TestArchive.
 */
using System.IO.Compression;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Errors;
using BackupManager.Core.Model;
using BackupManager.Infrastructure.FileSystem;
using ICSharpCode.SharpZipLib;
using ICSharpCode.SharpZipLib.Checksum;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Extensions.Logging;

namespace BackupManager.Infrastructure.Archive;

/// <summary>
/// Чтение ZIP-архива .NET-кодом: открытие и проверка. Источник истины о составе
/// архива — его внутренний каталог.
/// </summary>
public sealed class ZipArchiveReader(
    ILogger<ZipArchiveReader> logger,
    int bufferSize = 1024 * 1024) : IArchiveReader
{
    /// <inheritdoc />
    public Task<IArchiveHandle> OpenAsync(string archivePath, CancellationToken cancellationToken) =>
        OpenAsync(archivePath, password: null, cancellationToken);

    /// <inheritdoc />
    public Task<IArchiveHandle> OpenAsync(string archivePath, string? password, CancellationToken cancellationToken)
    {
        // The method does no awaiting; it runs synchronously and returns completed tasks, so only
        // a token already cancelled on entry takes effect here.
        cancellationToken.ThrowIfCancellationRequested();
        var fullPath = PathUtilities.ToExtendedPath(archivePath);
        if (!File.Exists(fullPath))
        {
            throw new ArchiveException(
                "Файл архива не найден.",
                "Архив «" + PathUtilities.ToDisplayPath(archivePath) + "» отсутствует на диске.",
                null);
        }

        // Архив под паролем открывается SharpZipLib: System.IO.Compression пароли не поддерживает.
        if (password is not null)
        {
            // Any non-null password takes this path, even when the archive's entries are not
            // encrypted.
            return Task.FromResult(OpenEncrypted(archivePath, fullPath, password));
        }

        if (IsEncrypted(fullPath))
        {
            throw new ArchiveException(
                "Архив зашифрован паролем: для восстановления и проверки нужен пароль архива.",
                "Архив «" + PathUtilities.ToDisplayPath(archivePath) + "» зашифрован (AES), а пароль не передан.",
                null);
        }

        // Declared outside the try so the catch blocks can close it if ZipArchive's constructor
        // throws; on success the archive owns it.
        FileStream? stream = null;
        try
        {
            stream = new FileStream(
                fullPath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize, FileOptions.Asynchronous);
            // leaveOpen: false means disposing the archive, and so the handle, also closes the
            // file stream.
            var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: false);
            return Task.FromResult<IArchiveHandle>(new ZipArchiveHandle(archive, archivePath, bufferSize));
        }
        catch (InvalidDataException exception)
        {
            // ZipArchive throws InvalidDataException for a file with no readable ZIP structure.
            stream?.Dispose();
            throw new ArchiveException(
                "Архив повреждён или не является ZIP-файлом.",
                "Не удалось открыть архив «" + PathUtilities.ToDisplayPath(archivePath) + "»: " +
                exception.GetType().Name + ": " + exception.Message,
                exception);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            stream?.Dispose();
            throw new ArchiveException(
                "Не удалось открыть файл архива.",
                "Ошибка доступа к «" + PathUtilities.ToDisplayPath(archivePath) + "»: " +
                exception.GetType().Name + ": " + exception.Message,
                exception);
        }
    }

    /// <inheritdoc />
    public Task<ArchiveVerificationResult> VerifyAsync(
        string archivePath,
        ArchiveVerificationLevel level,
        IProgress<TransferProgress>? progress,
        CancellationToken cancellationToken) =>
        VerifyAsync(archivePath, level, password: null, progress, cancellationToken);

    /// <inheritdoc />
    public async Task<ArchiveVerificationResult> VerifyAsync(
        string archivePath,
        ArchiveVerificationLevel level,
        string? password,
        IProgress<TransferProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Only ArchiveException becomes a failed result; other exceptions, such as cancellation,
        // propagate to the caller.
        IArchiveHandle handle;
        try
        {
            handle = await OpenAsync(archivePath, password, cancellationToken);
        }
        catch (ArchiveException exception)
        {
            return new ArchiveVerificationResult
            {
                Success = false,
                EntryCount = 0,
                MetadataPresent = false,
                FailureReason = exception.UserMessage,
            };
        }

        await using (handle)
        {
            var entries = handle.Entries;
            // Any entry whose Name equals backup.json ignoring case counts as the metadata.
            var hasMetadata = entries.Any(e => string.Equals(
                e.Name, "backup.json", StringComparison.OrdinalIgnoreCase));
            if (!hasMetadata)
            {
                return new ArchiveVerificationResult
                {
                    Success = false,
                    EntryCount = entries.Count,
                    MetadataPresent = false,
                    FailureReason = "В архиве нет файла метаданных «backup.json».",
                };
            }

            // StructureOnly succeeds on the catalogue alone without reading entry data; every
            // other level goes on to the full check.
            if (level == ArchiveVerificationLevel.StructureOnly)
            {
                return new ArchiveVerificationResult
                {
                    Success = true,
                    EntryCount = entries.Count,
                    MetadataPresent = true,
                };
            }

            // The handle stays open during the full check, which opens its own read stream; both
            // use FileShare.Read, so they coexist.
            return await VerifyAllEntriesAsync(archivePath, entries.Count, password, progress, cancellationToken);
        }
    }

    // Признак шифрования берётся из записей центрального каталога архива; пароль для этого не нужен.
    private bool IsEncrypted(string fullPath)
    {
        try
        {
            using var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize);
            using var zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(stream);
            // Returns on the first encrypted entry; an archive with no entries counts as
            // unencrypted.
            foreach (ZipEntry entry in zip)
            {
                if (entry.IsCrypted)
                {
                    return true;
                }
            }
            return false;
        }
        catch (Exception exception) when (exception is SharpZipBaseException or IOException or UnauthorizedAccessException)
        {
            // Ошибки чтения обработает обычное открытие.
            return false;
        }
    }

    private IArchiveHandle OpenEncrypted(string archivePath, string fullPath, string password)
    {
        FileStream? stream = null;
        try
        {
            stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize);
            // The ZipFile constructor reads the central directory, so a damaged file already fails
            // here and is reported as corrupt.
            var zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(stream) { Password = password };
            return new EncryptedZipArchiveHandle(zip, archivePath, bufferSize);
        }
        catch (Exception exception) when (exception is SharpZipBaseException or IOException or UnauthorizedAccessException)
        {
            stream?.Dispose();
            throw new ArchiveException(
                "Архив повреждён или не является ZIP-файлом.",
                "Не удалось открыть зашифрованный архив «" + PathUtilities.ToDisplayPath(archivePath) + "»: " +
                exception.GetType().Name + ": " + exception.Message,
                exception);
        }
    }

    private async Task<ArchiveVerificationResult> VerifyAllEntriesAsync(
        string archivePath,
        int entryCount,
        string? password,
        IProgress<TransferProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Проверка контрольных сумм выполняется в фоне; Task.Run не блокирует UI.
        var failure = await Task.Run(
            () => TestArchiveChecksums(archivePath, password, progress, cancellationToken),
            cancellationToken);

        // MetadataPresent is true because the caller has already found backup.json before this
        // check runs.
        if (failure is not null)
        {
            logger.LogError("Проверка архива {Path}: {Reason}", PathUtilities.ToDisplayPath(archivePath), failure);
            return new ArchiveVerificationResult
            {
                Success = false,
                EntryCount = entryCount,
                MetadataPresent = true,
                FailureReason = failure,
            };
        }

        return new ArchiveVerificationResult
        {
            Success = true,
            EntryCount = entryCount,
            MetadataPresent = true,
        };
    }

    // Ошибка ZIP или контрольной суммы — причина, null — проверка пройдена. Архив без пароля
    // проверяется полной распаковкой записей, архив под паролем — TestArchive из SharpZipLib.
    private string? TestArchiveChecksums(
        string archivePath,
        string? password,
        IProgress<TransferProgress>? progress,
        CancellationToken cancellationToken)
    {
        try
        {
            using var stream = new FileStream(
                PathUtilities.ToExtendedPath(archivePath), FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize);
            // For an unencrypted archive Password stays null.
            using var zipFile = new ICSharpCode.SharpZipLib.Zip.ZipFile(stream) { Password = password };
            if (password is null)
            {
                return TestEntryChecksums(zipFile, progress, cancellationToken);
            }
            // Written inside the callback; only the first reported message is kept.
            string? failure = null;
            long processed = 0;
            // Bytes of the entries already tested: BytesTested counts within the current entry.
            long done = 0;
            // Progress is reported against the archive file's length.
            var totalBytes = stream.Length;
            var passed = zipFile.TestArchive(
                testData: true,
                TestStrategy.FindFirstError,
                (status, message) =>
                {
                    // Throwing here leaves TestArchive and reaches the rethrow below, so a cancel
                    // is not turned into a failure message.
                    cancellationToken.ThrowIfCancellationRequested();
                    if (message is not null && failure is null)
                    {
                        // A message without an entry is labelled as concerning the whole archive.
                        var entryName = status.Entry?.Name ?? "(архив целиком)";
                        failure = "Запись «" + entryName + "» не прошла проверку: " + message;
                    }
                    // Example: after a 100-byte entry completes, done is 100; 20 bytes into the
                    // next entry progress shows 120, and between entries it shows done alone.
                    if (status.Operation == TestOperation.EntryComplete) done += status.BytesTested;
                    processed = status.Operation == TestOperation.EntryData ? done + status.BytesTested : done;
                    progress?.Report(new TransferProgress(processed, totalBytes));
                });
            // TestArchive can return false without passing a message, so a generic reason is used.
            if (!passed && failure is null)
            {
                failure = "Архив не прошёл проверку контрольных сумм.";
            }
            return failure;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the general catch below does not report a cancel as an unreadable
            // archive.
            throw;
        }
        catch (Exception exception)
        {
            // В том числе ZipException из SharpZipLib и ошибки чтения файла.
            return "Архив не читается: " + exception.GetType().Name + ": " + exception.Message;
        }
    }

    // Распаковка каждой записи-файла со сверкой размера и CRC-32 с каталогом архива.
    // Несовпадение — причина, null — все записи соответствуют каталогу.
    private string? TestEntryChecksums(
        ICSharpCode.SharpZipLib.Zip.ZipFile zipFile,
        IProgress<TransferProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Only file entries are checked; directory entries carry no data.
        var fileEntries = zipFile.Cast<ZipEntry>().Where(e => e.IsFile).ToList();
        // Negative sizes are counted as 0 in the progress total.
        var totalBytes = fileEntries.Sum(e => Math.Max(e.Size, 0L));
        // One buffer is reused for every entry; the CRC and byte count restart per entry.
        var buffer = new byte[bufferSize];
        long processed = 0;

        foreach (var entry in fileEntries)
        {
            var crc = new Crc32();
            long entryBytes = 0;
            using (var input = zipFile.GetInputStream(entry))
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    crc.Update(new ArraySegment<byte>(buffer, 0, read));
                    entryBytes += read;
                    processed += read;
                    progress?.Report(new TransferProgress(processed, totalBytes));
                }
            }

            // Stops at the first mismatch, so later entries are not checked.
            if (entryBytes != entry.Size)
            {
                return $"Запись «{entry.Name}» не прошла проверку: распаковано {entryBytes} байт, в каталоге архива {entry.Size}.";
            }

            // Entries without a stored CRC skip this step; both sides are cast to uint so only the
            // low 32 bits are compared.
            if (entry.HasCrc && (uint)crc.Value != (uint)entry.Crc)
            {
                return $"Запись «{entry.Name}» не прошла проверку: контрольная сумма {crc.Value:x8}, в каталоге архива {entry.Crc:x8}.";
            }
        }

        return null;
    }
}
