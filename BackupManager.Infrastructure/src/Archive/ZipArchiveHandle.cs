using System.IO.Compression;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Errors;
using BackupManager.Core.Model;
using BackupManager.Application.Serialization;
using BackupManager.Infrastructure.FileSystem;

namespace BackupManager.Infrastructure.Archive;

/// <summary>
/// Открытый обычный ZIP-архив (System.IO.Compression). Закрытие хэндла закрывает файл архива.
/// </summary>
public sealed class ZipArchiveHandle : IArchiveHandle
{
    private readonly ZipArchive _archive;
    private readonly string _archivePath;

    public ZipArchiveHandle(ZipArchive archive, string archivePath, int bufferSize)
    {
        _archive = archive;
        _archivePath = archivePath;
        // Время в каталоге записано как UTC (см. ZipArchiveWriter).
        Entries = archive.Entries
            .Select(e => new ArchiveEntryInfo
            {
                Name = e.FullName,
                IsDirectory = e.FullName.EndsWith('/'),
                SizeBytes = e.Length,
                LastWriteTimeUtc = new DateTimeOffset(DateTime.SpecifyKind(e.LastWriteTime.DateTime, DateTimeKind.Utc)),
            })
            .ToList();
    }

    /// <inheritdoc />
    public IReadOnlyList<ArchiveEntryInfo> Entries { get; }

    /// <inheritdoc />
    public Task<BackupMetadata?> ReadMetadataAsync(CancellationToken cancellationToken) =>
        ReadMetadataAsync(this, _archivePath, cancellationToken);

    /// <inheritdoc />
    public Stream OpenEntry(string name)
    {
        var entry = _archive.GetEntry(name)
            ?? throw new ArchiveException(
                "В архиве нет нужного файла.",
                "Запись «" + name + "» отсутствует в архиве «" + PathUtilities.ToDisplayPath(_archivePath) + "».",
                null);
        return entry.Open();
    }

    public ValueTask DisposeAsync()
    {
        _archive.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>Читает <c>backup.json</c> архива; <c>null</c> — файла метаданных в архиве нет.</summary>
    internal static async Task<BackupMetadata?> ReadMetadataAsync(IArchiveHandle handle, string archivePath, CancellationToken cancellationToken)
    {
        var entry = handle.Entries.FirstOrDefault(e => string.Equals(e.Name, "backup.json", StringComparison.OrdinalIgnoreCase));
        if (entry is null)
        {
            return null;
        }

        try
        {
            await using var stream = handle.OpenEntry(entry.Name);
            using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
            return BackupJson.Deserialize<BackupMetadata>(await reader.ReadToEndAsync(cancellationToken));
        }
        catch (System.Text.Json.JsonException exception)
        {
            throw new ArchiveException(
                "Сведения о копии (backup.json) в архиве повреждены.",
                "Не разобран backup.json архива «" + PathUtilities.ToDisplayPath(archivePath) + "»: " + exception.Message,
                exception);
        }
    }
}
