using BackupManager.Core.Model;

namespace BackupManager.Application.Jobs;

/// <summary>Общие правила для заданий, пришедших из центра отчётов.</summary>
public static class ManagedJobRules
{
    /// <summary>
    /// Что не так с набором заданий центра, или <c>null</c>. Центр не может назначить
    /// программу 1С вне папок программ и не может писать временные архивы в папки программ.
    /// </summary>
    public static string? Problem(IReadOnlyList<BackupJob> jobs, IReadOnlyList<string> programFilesRoots)
    {
        if (jobs.GroupBy(job => job.Id).FirstOrDefault(g => g.Count() > 1) is { } twice)
            return $"В файле заданий от центра задание «{twice.First().Name}» встречается дважды: файл не применён.";

        foreach (var job in jobs)
        {
            if (job.OneC?.PlatformPath is { Length: > 0 } platform && !programFilesRoots.Any(root => IsInside(platform, root)))
                return $"Задание «{job.Name}» из центра запускает платформу 1С вне папки программ ({platform}): файл не применён.";

            if (job.TempDirectory is { Length: > 0 } temp && programFilesRoots.Any(root => IsInside(temp, root)))
                return $"Задание «{job.Name}» из центра кладёт временный архив в папку программ ({temp}): файл не применён.";
        }

        return null;
    }

    /// <summary>Все пароли, на которые ссылается задание.</summary>
    public static IEnumerable<string> SecretIds(BackupJob job)
        => job.AllStorages.Select(storage => storage.PasswordSecretId)
            .Append(job.Database?.PasswordSecretId)
            .Append(job.ArchivePasswordSecretId)
            .Concat(job.OneC?.Bases.Select(b => b.PasswordSecretId) ?? [])
            .Where(id => !string.IsNullOrEmpty(id))
            .Select(id => id!);

    private static bool IsInside(string path, string root)
    {
        try
        {
            var full = Path.GetFullPath(path).TrimEnd('\\', '/');
            var top = Path.GetFullPath(root).TrimEnd('\\', '/');
            return full.Equals(top, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(top + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }
}
