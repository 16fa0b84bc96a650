using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using BackupManager.Application.Storage;

namespace BackupManager.UI.Services;

/// <summary>
/// Пути папок так, как их видит служба: подключённые пользователем сетевые диски службе
/// не видны, поэтому буква диска заменяется адресом \\сервер\папка.
/// </summary>
public static class NetworkPaths
{
    public static string Combine(string host, string root) => SharePath.Combine(host, root);

    public static (string host, string root) Split(string path) => SharePath.Split(path);

    /// <summary>Путь для службы: сетевой диск — адресом \\сервер\папка, остальное — как есть.</summary>
    /// <exception cref="IOException">Диск сетевой, но его адрес не узнать.</exception>
    public static string ToServicePath(string localPath)
    {
        var root = Path.GetPathRoot(localPath);
        if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\", StringComparison.Ordinal)
            || new DriveInfo(root).DriveType != DriveType.Network)
            return localPath;

        var drive = root.TrimEnd('\\');
        var buffer = new StringBuilder(1024);
        var length = buffer.Capacity;
        if (WNetGetConnection(drive, buffer, ref length) != 0)
            throw new IOException($"Диск {drive} подключён как сетевой, но его адрес узнать не удалось. Укажите папку адресом \\\\сервер\\папка: служба не видит дисков, подключённых пользователем.");
        return Path.Join(buffer.ToString(), localPath[root.Length..]).TrimEnd('\\');
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);
}
