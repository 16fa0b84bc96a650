using BackupManager.Core.Abstractions;
using BackupManager.Core.Errors;
using BackupManager.Core.Model;
using BackupManager.Infrastructure.FileSystem;
using ICSharpCode.SharpZipLib.Zip;

namespace BackupManager.Infrastructure.Archive;

/// <summary>
/// Открытый архив под паролем (SharpZipLib). Неверный пароль обнаруживается при чтении первой записи.
/// </summary>
public sealed class EncryptedZipArchiveHandle : IArchiveHandle
{
    private readonly ZipFile _zip;
    private readonly string _archivePath;

    public EncryptedZipArchiveHandle(ZipFile zip, string archivePath, int bufferSize)
    {
        _zip = zip;
        _archivePath = archivePath;
        // Время в каталоге записано как UTC (см. EncryptedZipArchiveWriter).
        Entries = zip.Cast<ZipEntry>()
            .Select(e => new ArchiveEntryInfo
            {
                Name = e.Name,
                IsDirectory = e.IsDirectory,
                SizeBytes = Math.Max(e.Size, 0L),
                LastWriteTimeUtc = new DateTimeOffset(DateTime.SpecifyKind(e.DateTime, DateTimeKind.Utc)),
            })
            .ToList();
    }

    /// <inheritdoc />
    public IReadOnlyList<ArchiveEntryInfo> Entries { get; }

    /// <inheritdoc />
    public Task<BackupMetadata?> ReadMetadataAsync(CancellationToken cancellationToken) =>
        ZipArchiveHandle.ReadMetadataAsync(this, _archivePath, cancellationToken);

    /// <inheritdoc />
    public Stream OpenEntry(string name)
    {
        var entry = _zip.GetEntry(name)
            ?? throw new ArchiveException(
                "В архиве нет нужного файла.",
                "Запись «" + name + "» отсутствует в архиве «" + PathUtilities.ToDisplayPath(_archivePath) + "».",
                null);
        try
        {
            return _zip.GetInputStream(entry);
        }
        catch (ZipException exception)
        {
            // Пароль проверяется по заголовку AES записи: неверный отказывает здесь.
            throw new ArchiveException(
                "Неверный пароль архива.",
                "Запись «" + name + "» архива «" + PathUtilities.ToDisplayPath(_archivePath) + "» не открылась: " + exception.Message,
                exception);
        }
    }

    public ValueTask DisposeAsync()
    {
        // ZipFile владеет потоком файла (IsStreamOwner по умолчанию).
        _zip.Close();
        return ValueTask.CompletedTask;
    }
}
