/*
 * Measures, thins and empties the *.log files that sit directly in the configured logs directory.
 * Each public method lists the directory again, deletes through TryDelete, which logs a file it
 * cannot delete and skips it, and then passes what was removed to Report, which adds up the freed
 * bytes and writes one log line if anything went. Any file last written on the current UTC day
 * counts as current, and cleanup never deletes it. Retention runs an age pass first and then a
 * size pass over the files that survived.
 */
using BackupManager.Core.Abstractions;
using BackupManager.Core.Model;
using Microsoft.Extensions.Logging;

namespace BackupManager.Application.Maintenance;

/// <summary>Сводка по файлам диагностических журналов, видимых в приложении.</summary>
public sealed record LogUsage
{
    public int FileCount { get; init; }
    public long TotalSizeBytes { get; init; }
    public DateTimeOffset? OldestFileUtc { get; init; }
}

/// <summary>Обслуживание файлового журнала: умеет измерять, прореживать и очищать каталог журналов.</summary>
public sealed class LogMaintenanceService(IAppPaths paths, TimeProvider timeProvider, ILogger<LogMaintenanceService> logger)
{
    public LogUsage GetUsage()
    {
        var files = EnumerateLogFiles();
        return new LogUsage
        {
            FileCount = files.Count,
            TotalSizeBytes = files.Sum(f => f.Length),
            OldestFileUtc = files.Count == 0 ? null : (DateTimeOffset)files.Min(f => f.LastWriteTimeUtc)
        };
    }

    /// <summary>Удаляет файлы, не укладывающиеся в правила времени хранения и места.</summary>
    public LogCleanupResult ApplyRetention(LoggingSettings settings)
    {
        var files = EnumerateLogFiles();
        var now = timeProvider.GetUtcNow();
        var removed = new List<RemovedLog>();

        // A RetainedDays of zero or less turns the age pass off. With 7, a file last written more
        // than seven days before now is deleted unless it is current.
        if (settings.RetainedDays > 0)
        {
            var oldest = now.AddDays(-settings.RetainedDays);
            foreach (var file in files.Where(f => f.LastWriteTimeUtc < oldest && !IsCurrent(f, now)))
            {
                // The size is read before the delete so that the result can report the bytes that
                // were freed.
                var size = file.Length;
                if (TryDelete(file))
                    removed.Add(new RemovedLog(file.FullName, size));
            }
        }

        if (settings.MaxTotalSizeMegabytes > 0)
        {
            // The long literals keep the product from overflowing int. For example, 100 MB becomes
            // 104,857,600 bytes.
            var limit = settings.MaxTotalSizeMegabytes * 1024L * 1024L;
            // Files already deleted by the age pass are left out by full path, so they are neither
            // counted nor deleted again.
            var deleted = removed.Select(r => r.Path).ToHashSet(StringComparer.Ordinal);
            var remaining = files.Where(f => !deleted.Contains(f.FullName)).OrderBy(f => f.LastWriteTimeUtc).ToList();
            var size = remaining.Sum(f => f.Length);
            foreach (var file in remaining)
            {
                // Files go oldest first until the total fits. With 40, 30 and 50 MB files in that
                // order and a 100 MB limit, the total is 120, so deleting the 40 MB file leaves 80
                // and the loop stops.
                if (size <= limit)
                    break;
                // A current file is skipped but still counts toward the total, so the directory
                // can end up above the limit.
                if (IsCurrent(file, now))
                    continue;
                var fileSize = file.Length;
                // A failed delete leaves the size unchanged, so the next older file is tried.
                if (TryDelete(file))
                {
                    size -= fileSize;
                    removed.Add(new RemovedLog(file.FullName, fileSize));
                }
            }
        }
        return Report(removed, "правила хранения");
    }

    /// <summary>Удаляет все файлы журналов, кроме файлов, которые пишутся прямо сейчас.</summary>
    public LogCleanupResult ClearAll()
    {
        var now = timeProvider.GetUtcNow();
        var removed = new List<RemovedLog>();
        foreach (var file in EnumerateLogFiles().Where(f => !IsCurrent(f, now)))
        {
            var size = file.Length;
            if (TryDelete(file))
                removed.Add(new RemovedLog(file.FullName, size));
        }
        return Report(removed, "ручная очистка");
    }

    private LogCleanupResult Report(IReadOnlyCollection<RemovedLog> removed, string reason)
    {
        var freed = removed.Sum(r => r.SizeBytes);
        if (removed.Count > 0)
            logger.LogInformation("Журналы: удалено файлов {Count}, освобождено {Bytes} байт ({Reason})", removed.Count, freed, reason);
        return new LogCleanupResult { RemovedFileCount = removed.Count, FreedBytes = freed };
    }

    private List<FileInfo> EnumerateLogFiles()
    {
        if (!Directory.Exists(paths.LogsDirectory))
            return [];
        try
        {
            // ToList lists the files at once, so any listing error is raised inside this try.
            return new DirectoryInfo(paths.LogsDirectory).EnumerateFiles("*.log", SearchOption.TopDirectoryOnly).ToList();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(exception, "Не удалось прочитать каталог журналов {Path}", paths.LogsDirectory);
            return [];
        }
    }

    /// <summary>
    /// Only calendar days in UTC are compared, so a file written at any time today is current.
    /// </summary>
    private static bool IsCurrent(FileInfo file, DateTimeOffset now) =>
        file.LastWriteTimeUtc.Date >= now.UtcDateTime.Date;

    private bool TryDelete(FileInfo file)
    {
        try
        {
            file.Delete();
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Returns false so that the caller neither counts the file nor subtracts its size.
            logger.LogWarning("Не удалось удалить журнал {Path}: {Message}", file.FullName, exception.Message);
            return false;
        }
    }

    private readonly record struct RemovedLog(string Path, long SizeBytes);
}
