using BackupManager.Core.Storage;

namespace BackupManager.Application.Storage;

/// <summary>
/// Разбор пути локального хранилища: файловый сервер Windows приходит как один путь
/// <c>\\server\share\folder</c>, а провайдер работает по точке монтирования и ключу —
/// как любое другое хранилище.
/// </summary>
public static class SharePath
{
    /// <summary>
    /// Делит путь на точку монтирования и папку внутри неё: для UNC — пара
    /// (<c>\\server\share</c>, путь внутри доли), для локального диска — корень диска.
    /// </summary>
    public static (string rootPath, string childPath) Split(string path)
    {
        var normalized = path.Trim();

        if (!IsUnc(normalized))
        {
            // Trailing separators are removed so that "D:\Backups\" and "D:\Backups" split the
            // same way.
            var trimmed = normalized.TrimEnd('\\', '/');
            // Корень диска — «D:\», а не «D:»: последний для Windows «каталог текущий».
            return (trimmed.Length == 2 && trimmed[1] == ':' ? trimmed + "\\" : trimmed, "/");
        }

        // Both slash styles are accepted and empty segments dropped, so "//srv//share/a" gives
        // ["srv", "share", "a"].
        var parts = normalized.TrimStart('\\', '/').Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);

        // Only a server, or a server and share, with no inner folder: the whole path is the mount
        // point and the folder is the root.
        if (parts.Length <= 2)
        {
            return (@"\\" + string.Join('\\', parts), "/");
        }

        // Example: "\\srv\share\a\b" splits into ("\\srv\share", "/a/b").
        return (@"\\" + parts[0] + @"\" + parts[1], RemotePath.Normalize(string.Join('/', parts.Skip(2))));
    }

    /// <summary>Составляет путь обратно из точки монтирования и папки внутри неё.</summary>
    public static string Combine(string host, string folder)
    {
        // An empty host yields an empty path, not a bare folder with no mount point.
        var root = host.Trim().TrimEnd('\\', '/');
        if (root.Length == 0)
        {
            return string.Empty;
        }

        var normalizedFolder = RemotePath.Normalize(folder);
        if (normalizedFolder == "/")
        {
            // A root folder maps back to the mount point itself, restoring the drive's trailing
            // backslash.
            return root.Length == 2 && root[1] == ':' ? root + "\\" : root;
        }

        return root + normalizedFolder.Replace('/', '\\');
    }

    private static bool IsUnc(string path) =>
        path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal);
}
