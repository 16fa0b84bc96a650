/*
 * Reads the metadata sidecar stored beside an archive on remote storage and reports it as one of
 * three states instead of throwing. It builds the sidecar path from the directory and the archive
 * name, checks that the file exists and how big it is, downloads it into memory, then deserializes
 * the UTF-8 text. Any failure except cancellation becomes Unreadable, with a reason that names the
 * file.
 */
using BackupManager.Application.Serialization;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Errors;
using BackupManager.Core.Model;
using BackupManager.Core.Naming;
using BackupManager.Core.Storage;
using System.Text;

namespace BackupManager.Application.Storage;

/// <summary>Результат разбора sidecar на хранилище.</summary>
public readonly record struct SidecarResult(SidecarState State, BackupMetadata? Metadata, string? Problem);

/// <summary>Чтение sidecar-файла на хранилище с честным результатом.</summary>
/// <remarks>
/// Битый файл на хранилище — это конкретный статус <see cref="SidecarState.Unreadable"/>,
/// поскольку причины бывают разными: нет связи, отказ прав, не тот формат.
/// </remarks>
public static class RemoteSidecar
{
    /// <summary>Слишком большой sidecar на хранилище трактуется как поломанный, а не открывается.</summary>
    private const long MaxSize = 1L << 20;

    /// <summary>
    /// Returns Absent when there is no file info. Returns Unreadable when the file is larger than
    /// MaxSize, when parsing gives null, or when any call throws. Otherwise it returns Read with
    /// the metadata.
    /// </summary>
    public static async Task<SidecarResult> ReadAsync(IStorageProvider provider, string directory, string archiveFileName, CancellationToken cancellationToken)
    {
        var sidecarPath = RemotePath.Combine(directory, ArchiveNaming.BuildSidecarFileName(archiveFileName));

        try
        {
            var info = await provider.GetFileInfoAsync(sidecarPath, cancellationToken).ConfigureAwait(false);
            if (info is null)
            {
                return new SidecarResult(SidecarState.Absent, null, null);
            }

            // For example, a 2,000,000-byte sidecar exceeds 1 << 20 = 1,048,576 and is rejected
            // before any download.
            if (info.SizeBytes > MaxSize)
            {
                return new SidecarResult(SidecarState.Unreadable, null, $"файл метаданных {sidecarPath} слишком велик ({info.SizeBytes} байт)");
            }

            await using var buffer = new MemoryStream();
            await provider.DownloadAsync(sidecarPath, buffer, cancellationToken: cancellationToken).ConfigureAwait(false);

            var metadata = MetadataSerializer.TryDeserialize(Encoding.UTF8.GetString(buffer.ToArray()));
            return metadata is null
                ? new SidecarResult(SidecarState.Unreadable, null, "файл метаданных " + sidecarPath + " не разобран")
                : new SidecarResult(SidecarState.Read, metadata, null);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller can stop; without this clause the general
            // catch below would turn it into Unreadable.
            throw;
        }
        catch (Exception ex)
        {
            // A BackupManagerException supplies its user-facing message, and other exceptions fall
            // back to their Message.
            var reason = ex is BackupManagerException managed ? managed.UserMessage : ex.Message;
            return new SidecarResult(SidecarState.Unreadable, null, "файл метаданных " + sidecarPath + " не прочитан: " + reason);
        }
    }
}
