/*
 * Writes a password-protected ZIP backup from an asynchronous stream of scanned files. CreateAsync
 * opens each file with TryOpen and copies it into its own AES-256 entry, counting files and
 * scanned bytes. Files whose open fails with an I/O or access error are collected instead of
 * written. After the last file it appends a backup.json entry holding the given metadata with the
 * final counts and skipped list, then finishes the ZIP. Other failures, except cancellation and
 * BackupManagerException, are rethrown as ArchiveException.
 */
using BackupManager.Core.Abstractions;
using BackupManager.Core.Errors;
using BackupManager.Core.Model;
using BackupManager.Application.Serialization;
using BackupManager.Infrastructure.FileSystem;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Extensions.Logging;

namespace BackupManager.Infrastructure.Archive;

/// <summary>
/// Запись ZIP-архива, зашифрованного паролем: каждая запись — AES-256.
/// Реализация <see cref="IArchiveWriter"/> для заданий с включённым шифрованием.
/// Записи кладутся по путям <see cref="ScannedFile.ArchivePath"/>, в корне —
/// <c>backup.json</c> с полной статистикой. Пароль в архив не попадает.
/// </summary>
/// <remarks>
/// <para>Реализация на <see cref="ZipOutputStream"/> (SharpZipLib): <c>System.IO.Compression.ZipArchive</c>
/// в .NET шифрование не поддерживает. Файлы, которые не удалось открыть, не прерывают создание
/// архива: они попадают в <see cref="ArchiveCreationResult.SkippedFiles"/>, и решение
/// «предупреждение или отказ» принимает вызывающий код.</para>
/// </remarks>
/// <param name="password">Непустой пароль к архиву.</param>
public sealed class EncryptedZipArchiveWriter(
    string password,
    ILogger logger,
    int bufferSize = 1024 * 1024) : IArchiveWriter
{
    /// <summary>
    /// Checked at construction, so an empty or whitespace-only password fails before any file is
    /// created.
    /// </summary>
    private readonly string _password = string.IsNullOrWhiteSpace(password)
        ? throw new ArgumentException("Пароль к архиву пуст.", nameof(password))
        : password;

    /// <inheritdoc />
    public async Task<ArchiveCreationResult> CreateAsync(
        string archivePath,
        IAsyncEnumerable<ScannedFile> files,
        BackupMetadata metadata,
        ArchiveCompressionLevel compression,
        IProgress<ArchiveWriteProgress>? progress,
        CancellationToken cancellationToken)
    {
        // GetFullPath makes a relative path absolute so its parent folder can be found; for a path
        // at a drive root GetDirectoryName returns null and creation is skipped.
        var directory = Path.GetDirectoryName(Path.GetFullPath(archivePath));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var skipped = new List<ScanIssue>();
        var perSource = new Dictionary<string, (long Files, long Bytes)>(StringComparer.Ordinal);
        long fileCount = 0;
        long totalBytes = 0;
        // Set only at the end of the try block; the catch always throws, so the value is assigned
        // whenever the method returns.
        long finalArchiveSize;

        try
        {
            // FileMode.Create truncates an existing archive at this path, and FileShare.None keeps
            // it unopened by others until it is closed.
            await using (var fileStream = new FileStream(
                PathUtilities.ToExtendedPath(archivePath),
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize,
                useAsync: true))
            {
                // IsStreamOwner = false leaves closing the file stream to its own await using,
                // which runs after the ZIP stream is disposed.
                using (var zip = new ZipOutputStream(fileStream) { IsStreamOwner = false })
                {
                    zip.Password = _password;
                    // NoCompression maps to level 0, which stores entries; any other enum value
                    // maps to deflate level 6.
                    zip.SetLevel(compression == ArchiveCompressionLevel.NoCompression ? 0 : 6);

                    await foreach (var file in files.WithCancellation(cancellationToken))
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // On failure TryOpen always sets issue, so the null-forgiving use holds;
                        // the file is left out and the loop goes on.
                        if (!TryOpen(file, out var source, out var issue) || source is null)
                        {
                            skipped.Add(issue!);
                            continue;
                        }

                        try
                        {
                            // No size is declared: a file still being written may differ from the
                            // scanned size, and the entry takes whatever was read.
                            var entry = new ZipEntry(file.ArchivePath)
                            {
                                DateTime = file.LastWriteTimeUtc.UtcDateTime,
                                AESKeySize = 256,
                            };
                            zip.PutNextEntry(entry);
                            await source.CopyToAsync(zip, bufferSize, cancellationToken);
                            zip.CloseEntry();
                        }
                        finally
                        {
                            // The source is closed even if the copy throws, but such a failure
                            // still leaves the loop and reaches the outer catch, unlike an open
                            // failure.
                            await source.DisposeAsync();
                        }

                        // Counters move only after the entry is fully written, and TotalBytes adds
                        // the scanned size rather than the bytes copied.
                        fileCount++;
                        totalBytes += file.SizeBytes;
                        var sourceKey = file.ArchivePath.Split('/', 2)[0];
                        var currentSoFar = perSource.GetValueOrDefault(sourceKey);
                        perSource[sourceKey] = (currentSoFar.Files + 1, currentSoFar.Bytes + file.SizeBytes);

                        // Reports running totals: after files of 10, 20 and 30 bytes it reports 3
                        // files and 60 bytes.
                        progress?.Report(new ArchiveWriteProgress(fileCount, totalBytes, file.ArchivePath));
                    }

                    // Built after the loop so backup.json carries the final counts; each skipped
                    // file becomes one "path — details" line.
                    var final = metadata with
                    {
                        FileCount = fileCount,
                        TotalBytes = totalBytes,
                        SkippedFiles = skipped.Select(i => i.Path + " — " + i.Details).ToList(),
                    };
                    var metadataBytes = System.Text.Encoding.UTF8.GetBytes(BackupJson.Serialize(final));
                    // Unlike file entries, this size is known up front; the entry uses the same
                    // AES key size.
                    var metadataEntry = new ZipEntry("backup.json")
                    {
                        DateTime = metadata.CreatedAtUtc.UtcDateTime,
                        Size = metadataBytes.Length,
                        AESKeySize = 256,
                    };
                    zip.PutNextEntry(metadataEntry);
                    await zip.WriteAsync(metadataBytes, cancellationToken);
                    zip.CloseEntry();
                    // Finish writes the central directory and must run before the streams close.
                    zip.Finish();
                }
            }

            // Read after both streams are disposed, so the length includes everything flushed on
            // close.
            finalArchiveSize = new FileInfo(PathUtilities.ToExtendedPath(archivePath)).Length;
            logger.LogInformation("Архив под паролем создан: {Path}, файлов {Files}, размер {Size} байт", archivePath, fileCount, finalArchiveSize);
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not BackupManagerException)
        {
            // Keeps a short user message naming only the file, plus "TypeName: message" as the
            // technical detail.
            throw new ArchiveException(
                "Не удалось создать архив под паролем «" + Path.GetFileName(archivePath) + "».",
                exception.GetType().Name + ": " + exception.Message,
                exception);
        }

        return new ArchiveCreationResult
        {
            FileCount = fileCount,
            TotalBytes = totalBytes,
            ArchiveSizeBytes = finalArchiveSize,
            SkippedFiles = skipped,
            Metadata = metadata with
            {
                FileCount = fileCount,
                TotalBytes = totalBytes,
                SkippedFiles = skipped.Select(i => i.Path + " — " + i.Details).ToList(),
            },
        };
    }

    /// <summary>
    /// ReadWrite and Delete sharing lets files held open by other programs still be read. Only
    /// IOException and UnauthorizedAccessException become a ReadError issue; other exceptions
    /// propagate.
    /// </summary>
    internal static bool TryOpen(ScannedFile file, out Stream? stream, out ScanIssue? issue)
    {
        try
        {
            stream = new FileStream(
                PathUtilities.ToExtendedPath(file.FullPath),
                FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, bufferSize: 64 * 1024, useAsync: true);
            issue = null;
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            stream = null;
            issue = new ScanIssue(file.FullPath, ScanIssueKind.ReadError, exception.Message);
            return false;
        }
    }
}
