namespace BackupManager.Infrastructure.FileSystem;

public static class PathUtilities
{
    private const int WindowsMaxPath = 259; // MAX_PATH (260) minus NUL terminator.
    private const string ExtendedPrefix = @"\\?\";
    private const string ExtendedUncPrefix = @"\\?\UNC\";

    /// <summary>
    /// Windows Win32 APIs reject paths longer than MAX_PATH unless they use the
    /// "\\?\" extended-length prefix (or "\\?\UNC\" for network shares).
    /// </summary>
    public static string ToExtendedPath(string path)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(path))
        {
            return path;
        }

        if (path.StartsWith(ExtendedPrefix, StringComparison.Ordinal))
        {
            return path;
        }

        // Short paths stay as they are, so only paths over 259 characters gain a prefix; a
        // 259-character path is returned unchanged.
        if (path.Length <= WindowsMaxPath)
        {
            return path;
        }

        // UNC paths need the "UNC\" form: "\\server\share" becomes "\\?\UNC\server\share",
        // dropping the leading two backslashes.
        if (path.StartsWith(@"\\", StringComparison.Ordinal))
        {
            // \\server\share\dir -> \\?\UNC\server\share\dir
            return ExtendedUncPrefix + path[2..];
        }

        if (!Path.IsPathRooted(path))
        {
            // \\?\ paths must be absolute; let relative paths flow through unchanged.
            return path;
        }

        return ExtendedPrefix + path;
    }

    public static string ToDisplayPath(string path)
    {
        // Checked before the plain prefix because "\\?\UNC\" also begins with "\\?\"; reversing
        // the order would leave "UNC\server\share".
        if (path.StartsWith(ExtendedUncPrefix, StringComparison.Ordinal))
        {
            // \\?\UNC\server\share\dir -> \\server\share\dir
            return @"\\" + path[ExtendedUncPrefix.Length..];
        }

        if (!path.StartsWith(ExtendedPrefix, StringComparison.Ordinal))
        {
            return path;
        }

        return path[ExtendedPrefix.Length..];
    }

    public static string ToArchivePath(string relativePath)
    {
        // Archive entries use forward slashes and no leading slash: "\dir\file.txt" becomes
        // "dir/file.txt".
        return relativePath.Replace('\\', '/').TrimStart('/');
    }
}
