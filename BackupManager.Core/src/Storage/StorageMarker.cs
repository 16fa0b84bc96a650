using System.Globalization;
using System.Text;
using BackupManager.Core.Model;

namespace BackupManager.Core.Storage;

/// <summary>
/// Метка <c>.dralarex-storage</c>: общий номер хранилища, по которому центр объединяет разные адреса
/// одного тома. Лежит в папке верхнего уровня над корнем (у общей папки — в её корне).
/// </summary>
public static class StorageMarker
{
    private const string Header = "dralarex-storage 1";

    /// <summary>Тома одного хранилища, измеренные разными путями, расходятся не больше чем на 1 %.</summary>
    private const double VolumeTolerance = 0.01;

    /// <summary>
    /// Хранилище, открытое от самого верха (корень «/»), путь корня задания в нём и длина папки верхнего
    /// уровня, выше которой метка не ищется; null — у хранилища этого вида метки нет.
    /// </summary>
    public static (StorageTarget Target, string Path, int TopFolderLength)? TopOf(StorageTarget target)
    {
        if (target.Kind == StorageKind.Hub)
            return null;
        var path = RemotePath.Normalize(target.RemoteRootPath);
        if (target.Kind == StorageKind.NetworkShare)
        {
            var host = target.Host.Trim();
            var parts = host.Replace('/', '\\').TrimStart('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
            if (host.Length == 0)
                return null;
            if (IsUnc(host) && parts.Length > 2)
            {
                // Папка внутри общей папки, записанная в адрес, переходит в путь.
                host = @"\\" + parts[0] + @"\" + parts[1];
                path = RemotePath.Combine("/" + string.Join('/', parts.Skip(2)), path);
            }

            // Корень общей папки виден соседним общим папкам сервера: метка ищется вплоть до него.
            return (target with { Host = host, RemoteRootPath = "/" }, path, 1);
        }

        var first = path.IndexOf('/', 1);
        return (target with { RemoteRootPath = "/" }, path, first < 0 ? path.Length : first);
    }

    /// <summary>Папки от пути вверх до папки верхнего уровня (длиной <paramref name="topFolderLength"/>), ближняя первой.</summary>
    public static IReadOnlyList<string> Ancestors(string path, int topFolderLength)
    {
        var result = new List<string>();
        for (var current = RemotePath.Normalize(path); current.Length >= topFolderLength; current = RemotePath.GetParent(current))
        {
            result.Add(current);
            if (current == "/")
                break;
        }

        return result;
    }

    public static string NewId() => Guid.NewGuid().ToString("N");

    public static byte[] Build(string id, long? volumeBytes)
    {
        var text = new StringBuilder()
            .Append(Header).Append('\n')
            .Append("id=").Append(id).Append('\n');
        if (volumeBytes is > 0)
            text.Append("volume=").Append(volumeBytes.Value.ToString(CultureInfo.InvariantCulture)).Append('\n');
        return Encoding.UTF8.GetBytes(text.ToString());
    }

    /// <summary>null — не метка или испорчена.</summary>
    public static MarkerInfo? ParseInfo(byte[] content)
    {
        string text;
        try
        {
            text = new UTF8Encoding(false, true).GetString(content);
        }
        catch (DecoderFallbackException)
        {
            return null;
        }

        var lines = text.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0 || lines[0] != Header)
            return null;
        string? id = null;
        long? volume = null;
        foreach (var line in lines.Skip(1))
        {
            if (line.StartsWith("id=", StringComparison.Ordinal))
                id = line[3..];
            else if (line.StartsWith("volume=", StringComparison.Ordinal)
                     && long.TryParse(line[7..], NumberStyles.None, CultureInfo.InvariantCulture, out var bytes) && bytes > 0)
                volume = bytes;
        }

        return string.IsNullOrWhiteSpace(id) || id.Length > 64 || !id.All(char.IsAsciiLetterOrDigit)
            ? null
            : new MarkerInfo(id, volume);
    }

    /// <summary>Неизвестный размер совместим с любым; известные — если почти равны.</summary>
    public static bool VolumesCompatible(long? left, long? right)
    {
        if (left is not > 0 || right is not > 0)
            return true;
        var larger = Math.Max(left.Value, right.Value);
        return Math.Abs(left.Value - right.Value) <= larger * VolumeTolerance;
    }

    private static bool IsUnc(string path) =>
        path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal);
}
