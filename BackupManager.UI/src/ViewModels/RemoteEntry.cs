/*
 * Turns a folder name or a storage file entry into one explorer row and derives its icon, type,
 * date and size labels from the stored fields.
 */
using System.IO;
using BackupManager.Core.Ipc;

namespace BackupManager.UI.ViewModels;

/// <summary>Запись проводника: папка или файл.</summary>
public sealed record RemoteEntry(string Name, bool IsFolder, long SizeBytes, DateTimeOffset? ModifiedUtc)
{
    /// <summary>
    /// Folders carry no size or time, so their SizeText and ModifiedText come out empty.
    /// </summary>
    public static RemoteEntry Folder(string name) => new(name, true, 0, null);

    public static RemoteEntry File(StorageFileEntry file) =>
        new(file.Name, false, file.SizeBytes, file.ModifiedUtc);

    public string Icon => IsFolder ? "📁" : "📄";

    /// <summary>Тип: для файла — по расширению, для папки — постоянная подпись.</summary>
    public string TypeText
    {
        get
        {
            if (IsFolder)
                return "Папка с файлами";
            var extension = Path.GetExtension(Name);
            // Names without an extension get the plain label; for example, "data.tar.gz" yields
            // ".gz" and shows "Файл GZ".
            return extension is null || extension.Length <= 1
                ? "Файл"
                : "Файл " + extension.Substring(1).ToUpperInvariant();
        }
    }

    public string ModifiedText => ModifiedUtc?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? string.Empty;

    public string SizeText => IsFolder ? string.Empty : FormatSize(SizeBytes);

    /// <summary>Объём в килобайтах с округлением вверх.</summary>
    private static string FormatSize(long bytes)
    {
        // Adding 1023 before integer division rounds up: 1 byte gives 1 KB, 1024 gives 1, 1025
        // gives 2, and 0 stays 0.
        var kilobytes = (bytes + 1023) / 1024;
        return $"{kilobytes:N0} КБ";
    }
}
