/*
 * Enforces log retention on one directory in two passes over its top-level *.log files. The first
 * pass deletes files last written more than RetainedDays ago. The second pass re-reads the
 * directory and deletes the oldest files until their total size fits MaxTotalSizeMegabytes. A pass
 * is skipped when its setting is null, zero or negative. Access and I/O failures are logged and
 * skipped, and both passes add to one LogCleanupResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BackupManager.Core.Model;
using Microsoft.Extensions.Logging;

namespace BackupManager.Application.Maintenance;

/// <summary>
/// Применяет политику хранения к каталогу логов: удаляет файлы старше retention_days
/// и укорачивает каталог до max_total_mb (удаляя самые старые первыми).
/// </summary>
public sealed class LogCleanupService
{
    private static DateTime NowUtc() => DateTime.UtcNow;
    private readonly ILogger<LogCleanupService> _logger;

    public LogCleanupService(ILogger<LogCleanupService> logger)
    {
        _logger = logger;
    }

    public LogCleanupResult Cleanup(LoggingSettings? options, string? logsRootFallback)
    {
        string? root = ResolveRoot(options, logsRootFallback);
        // Without a usable directory nothing is touched, and an empty result is returned.
        if (root is null || !Directory.Exists(root))
        {
            return new LogCleanupResult { RemovedFileCount = 0, FreedBytes = 0L };
        }

        IReadOnlyList<FileInfo> files = Directory.GetFiles(root, "*.log", SearchOption.TopDirectoryOnly)
            .Select(p => new FileInfo(p))
            .Where(f => f is { Exists: true })
            .ToArray();

        int removedCount = 0;
        long freedBytes = 0;

        int retentionDays = options?.RetainedDays ?? 0;
        if (retentionDays > 0)
        {
            // With 7 days, a file last written eight days ago falls before the threshold and is
            // deleted.
            DateTime threshold = NowUtc().AddDays(-retentionDays);
            foreach (FileInfo file in files.Where(f => f.LastWriteTimeUtc < threshold).ToArray())
            {
                // The size is read before Delete so that the freed bytes can still be counted once
                // the file is gone.
                long size = file.Length;
                try
                {
                    file.Delete();
                    _logger.LogInformation("Удалён старый лог {File} (старше {Days} дн.)", file.FullName, retentionDays);
                    removedCount++;
                    freedBytes += size;
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
                {
                    _logger.LogWarning(ex, "Не удалось удалить лог {File}", file.FullName);
                }
            }
        }

        int maxMb = options?.MaxTotalSizeMegabytes ?? 0;
        if (maxMb > 0)
        {
            // Casting to long before multiplying keeps large limits from overflowing int; 10 MB
            // gives 10,485,760 bytes.
            long limitBytes = (long)maxMb * 1024L * 1024L;
            long current = 0L;
            // The directory is listed again so that files deleted by the retention pass no longer
            // count toward the total.
            List<FileInfo> remaining = Directory.GetFiles(root, "*.log", SearchOption.TopDirectoryOnly)
                .Select(p => new FileInfo(p))
                .Where(f => f.Exists)
                .ToList();
            foreach (FileInfo f in remaining)
            {
                current += f.Length;
            }

            foreach (FileInfo file in remaining.OrderBy(f => f.LastWriteTimeUtc).ToArray())
            {
                if (current <= limitBytes)
                {
                    break;
                }

                long size = file.Length;
                try
                {
                    file.Delete();
                    current -= size;
                    _logger.LogInformation("Удалён лог {File} для соблюдения лимита {MaxMb} МБ", file.FullName, maxMb);
                    removedCount++;
                    freedBytes += size;
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
                {
                    // A file that can't be deleted keeps its size in the total, so the loop moves
                    // on to the next oldest file.
                    _logger.LogWarning(ex, "Не удалось удалить лог {File}", file.FullName);
                }
            }
        }

        return new LogCleanupResult { RemovedFileCount = removedCount, FreedBytes = freedBytes };
    }

    private static string? ResolveRoot(LoggingSettings? options, string? fallback)
    {
        // The root comes only from the fallback path; null or whitespace yields null.
        return string.IsNullOrWhiteSpace(fallback) ? null : fallback;
    }

    public string? ResolveRootPublic(LoggingSettings? options, string? fallback)
    {
        return ResolveRoot(options, fallback);
    }
}

/// <summary>
/// Counts only the deletions that succeeded across both passes.
/// </summary>
public sealed record LogCleanupResult
{
    public int RemovedFileCount { get; init; }
    public long FreedBytes { get; init; }
}
