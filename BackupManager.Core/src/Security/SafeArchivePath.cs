namespace BackupManager.Core.Security;

/// <summary>Путь записи архива внутри папки восстановления: абсолютные пути и выход через «..» отсекаются.</summary>
public static class SafeArchivePath
{
    public static bool TryResolve(string destinationRoot, string entryName, out string targetPath, out string? reason)
    {
        targetPath = string.Empty;
        reason = null;
        var name = entryName.Replace('\\', '/');
        if (name.Length == 0 || name.StartsWith('/') || (name.Length > 1 && char.IsAsciiLetter(name[0]) && name[1] == ':') || Path.IsPathRooted(name))
        {
            reason = "абсолютный путь";
            return false;
        }

        var segments = name.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Any(segment => segment is "." or ".." || segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || (OperatingSystem.IsWindows() && segment.Contains(':'))))
        {
            reason = "недопустимая часть пути";
            return false;
        }

        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destinationRoot));
        var full = Path.GetFullPath(Path.Combine([root, .. segments]));
        if (!SystemFolders.IsUnder(full, root) || full.Length == root.Length)
        {
            reason = "путь выходит за папку восстановления";
            return false;
        }

        targetPath = full;
        return true;
    }
}
