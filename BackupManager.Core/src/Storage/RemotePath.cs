using BackupManager.Core.Errors;

namespace BackupManager.Core.Storage;

/// <summary>Пути на хранилище: через «/», от корня, без «.» и «..».</summary>
public static class RemotePath
{
    /// <summary>«/a/b» из любой записи; пусто — корень «/». «..» не поднимается выше корня.</summary>
    public static string Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "/";
        var segments = new List<string>();
        foreach (var segment in path.Trim().Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (segment == ".")
                continue;
            if (segment == "..")
            {
                if (segments.Count > 0)
                    segments.RemoveAt(segments.Count - 1);
                continue;
            }

            segments.Add(segment);
        }

        return "/" + string.Join('/', segments);
    }

    public static string Combine(string directory, string name) => Normalize(Normalize(directory) + "/" + name);

    public static string GetFileName(string path)
    {
        var normalized = Normalize(path);
        return normalized[(normalized.LastIndexOf('/') + 1)..];
    }

    /// <summary>Родительская папка; у корня — сам корень.</summary>
    public static string GetParent(string path)
    {
        var normalized = Normalize(path);
        var slash = normalized.LastIndexOf('/');
        return slash <= 0 ? "/" : normalized[..slash];
    }

    /// <summary>Путь внутри корня хранилища; путь вне корня — отказ операции.</summary>
    public static string EnsureInside(string root, string? path, string operation)
    {
        var normalizedRoot = Normalize(root);
        var normalized = Normalize(path);
        if (normalizedRoot == "/" || normalized == normalizedRoot
            || normalized.StartsWith(normalizedRoot + "/", StringComparison.Ordinal))
        {
            return normalized;
        }

        throw new ConfigurationException(
            $"Операция «{operation}» отклонена: путь «{normalized}» вне корневой папки хранилища «{normalizedRoot}».",
            $"RemotePath.EnsureInside: «{path}» не внутри «{root}» ({operation}).");
    }

    /// <summary>Подпапка задания в прежнем формате: {root}/{folder}.</summary>
    public static string GetJobDirectory(string root, string folder) => Combine(root, folder);

    /// <summary>Самый старый формат: {root}/job-{id}.</summary>
    public static string GetLegacyJobDirectory(string root, Guid jobId) => Combine(root, $"job-{jobId}");
}
