using System.IO.Compression;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Errors;
using BackupManager.Core.Model;
using BackupManager.Application.Serialization;
using BackupManager.Infrastructure.FileSystem;
using Microsoft.Extensions.Logging;

namespace BackupManager.Infrastructure.Archive;

/// <summary>
/// Запись обычного ZIP-архива (без пароля) .NET-кодом. Устроен как <see cref="EncryptedZipArchiveWriter"/>:
/// записи по путям <see cref="ScannedFile.ArchivePath"/>, <c>backup.json</c> — последним,
/// неоткрывшиеся файлы пропускаются и перечисляются в результате.
/// </summary>
public sealed class ZipArchiveWriter(ILogger<ZipArchiveWriter> logger, int bufferSize = 1024 * 1024) : IArchiveWriter
{
    // Время в каталоге ZIP (формат DOS) не бывает раньше 1980 года.
    private static readonly DateTime DosEpoch = new(1980, 1, 1);

    /// <inheritdoc />
    public async Task<ArchiveCreationResult> CreateAsync(
        string archivePath,
        IAsyncEnumerable<ScannedFile> files,
        BackupMetadata metadata,
        ArchiveCompressionLevel compression,
        IProgress<ArchiveWriteProgress>? progress,
        CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(archivePath));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var level = compression switch
        {
            ArchiveCompressionLevel.NoCompression => CompressionLevel.NoCompression,
            ArchiveCompressionLevel.Fastest => CompressionLevel.Fastest,
            ArchiveCompressionLevel.SmallestSize => CompressionLevel.SmallestSize,
            _ => CompressionLevel.Optimal,
        };
        var skipped = new List<ScanIssue>();
        long fileCount = 0;
        long totalBytes = 0;
        BackupMetadata final;
        long archiveSize;

        try
        {
            await using (var fileStream = new FileStream(
                PathUtilities.ToExtendedPath(archivePath), FileMode.Create, FileAccess.Write, FileShare.None, bufferSize, useAsync: true))
            {
                using (var zip = new ZipArchive(fileStream, ZipArchiveMode.Create, leaveOpen: true))
                {
                    await foreach (var file in files.WithCancellation(cancellationToken))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (!EncryptedZipArchiveWriter.TryOpen(file, out var source, out var issue) || source is null)
                        {
                            skipped.Add(issue!);
                            continue;
                        }

                        await using (source)
                        {
                            var entry = zip.CreateEntry(file.ArchivePath, level);
                            // В каталоге — время UTC, как у архива под паролем.
                            entry.LastWriteTime = new DateTimeOffset(Later(file.LastWriteTimeUtc.UtcDateTime), TimeSpan.Zero);
                            await using var target = entry.Open();
                            await source.CopyToAsync(target, bufferSize, cancellationToken);
                        }

                        fileCount++;
                        totalBytes += file.SizeBytes;
                        progress?.Report(new ArchiveWriteProgress(fileCount, totalBytes, file.ArchivePath));
                    }

                    final = metadata with
                    {
                        FileCount = fileCount,
                        TotalBytes = totalBytes,
                        SkippedFiles = skipped.Select(i => i.Path + " — " + i.Details).ToList(),
                    };
                    var metadataEntry = zip.CreateEntry("backup.json", level);
                    metadataEntry.LastWriteTime = new DateTimeOffset(Later(metadata.CreatedAtUtc.UtcDateTime), TimeSpan.Zero);
                    await using var metadataStream = metadataEntry.Open();
                    await metadataStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(BackupJson.Serialize(final)), cancellationToken);
                }
            }

            archiveSize = new FileInfo(PathUtilities.ToExtendedPath(archivePath)).Length;
            logger.LogInformation("Архив создан: {Path}, файлов {Files}, размер {Size} байт", archivePath, fileCount, archiveSize);
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not BackupManagerException)
        {
            throw new ArchiveException(
                "Не удалось создать архив «" + Path.GetFileName(archivePath) + "».",
                exception.GetType().Name + ": " + exception.Message,
                exception);
        }

        return new ArchiveCreationResult
        {
            FileCount = fileCount,
            TotalBytes = totalBytes,
            ArchiveSizeBytes = archiveSize,
            SkippedFiles = skipped,
            Metadata = final,
        };
    }

    private static DateTime Later(DateTime utc) => utc < DosEpoch ? DosEpoch : utc;
}
