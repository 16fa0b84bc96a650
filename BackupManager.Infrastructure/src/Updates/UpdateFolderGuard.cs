using System.Runtime.InteropServices;
using System.Text;
using BackupManager.Core.Updates;
using Microsoft.Win32.SafeHandles;

namespace BackupManager.Infrastructure.Updates;

/// <summary>
/// Граница папки обновлений: установщик скачивается и запускается только внутри неё, и ни одна папка
/// на пути не может быть ссылкой — иначе запустился бы файл, подложенный в другое место.
/// </summary>
public sealed class UpdateFolderGuard : IUpdateFolderGuard
{
    /// <inheritdoc />
    public void PrepareFolder(string downloadRoot, string folder)
    {
        // The folder is created first, so that every level down to it exists when the link check
        // walks the path.
        var root = Path.GetFullPath(downloadRoot);
        var full = EnsureInside(root, folder);
        Directory.CreateDirectory(full);
        EnsureNoLinks(root, full);
    }

    /// <inheritdoc />
    public void VerifyBeforeLaunch(string downloadRoot, string installerPath, SafeFileHandle handle)
    {
        var root = Path.GetFullPath(downloadRoot);
        var full = EnsureInside(root, installerPath);
        EnsureNoLinks(root, full);
        // Открытый файл должен быть именно тем, что лежит по этому пути.
        if (OperatingSystem.IsWindows() && FinalPath(handle) is { } actual
            && !string.Equals(actual, full, StringComparison.OrdinalIgnoreCase))
        {
            throw new UpdateException($"Открытый установщик находится не там, где ожидался: {actual} вместо {full}. Не запущен.", null);
        }
    }

    private static string EnsureInside(string root, string path)
    {
        var full = Path.GetFullPath(path);
        // The trailing separator stops a sibling from passing as inside. With root C:\Upd the
        // prefix is C:\Upd\, so C:\Updx\a.exe is rejected. The root itself is rejected too.
        var prefix = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        return full.StartsWith(prefix, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
            ? full
            : throw new UpdateException($"Путь {full} вне папки обновлений {root}.", null);
    }

    /// <summary>
    /// Walks from the path up through its parents, checking each level that exists, the root
    /// included. The loop ends at the first level no longer than the root.
    /// </summary>
    private static void EnsureNoLinks(string root, string full)
    {
        for (var current = full; ; current = Path.GetDirectoryName(current)!)
        {
            if (Path.Exists(current) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                throw new UpdateException($"{current} в папке обновлений — ссылка: установщик оттуда не скачивается и не запускается.", null);
            }
            if (current.Length <= root.Length)
            {
                break;
            }
        }
    }

    private static string? FinalPath(SafeFileHandle handle)
    {
        // The buffer holds 1024 characters. A longer or failed result gives null, and the handle
        // comparison is then skipped.
        var buffer = new StringBuilder(1024);
        var length = GetFinalPathNameByHandle(handle, buffer, buffer.Capacity, 0);
        if (length == 0 || length >= buffer.Capacity)
        {
            return null;
        }
        var path = buffer.ToString();
        // Strips the \\?\ prefix so the result compares with a GetFullPath result. For example,
        // \\?\UNC\srv\share\a becomes \\srv\share\a.
        return path.StartsWith(@"\\?\UNC\", StringComparison.Ordinal) ? @"\\" + path[8..]
            : path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path[4..]
            : path;
    }

    [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetFinalPathNameByHandle(SafeFileHandle file, StringBuilder path, int length, int flags);
}
