/*
 * Queues reports and storage-usage measurements as one JSON file each, with the usage folder
 * nested inside the reports folder. Enqueueing serializes through BackupJson and writes via a
 * temporary file that is then renamed. Listing returns the oldest files first, so the uploader can
 * send them and call Remove. RemoveExpired drops files older than a retention window measured
 * against the injected clock.
 */
using BackupManager.Application.Serialization;
using BackupManager.Core.Abstractions;
using Microsoft.Extensions.Logging;

namespace BackupManager.Application.Reporting;

/// <summary>
/// Локальная очередь отчётов центру: по файлу JSON на отчёт в <c>{StateDirectory}/outbox</c>
/// и на замер хранилища в <c>{StateDirectory}/outbox/usage</c>. Отправку делает <see cref="ReportUploader"/>.
/// </summary>
public sealed class ReportOutbox
{
    private readonly string _reports;
    private readonly string _usage;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<ReportOutbox> _logger;

    public ReportOutbox(IAppPaths paths, TimeProvider timeProvider, ILogger<ReportOutbox> logger)
    {
        // The usage folder sits inside this one; List does not recurse, so pending reports never
        // include usage files.
        _reports = Path.Combine(paths.StateDirectory, "outbox");
        _usage = Path.Combine(_reports, "usage");
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <summary>Ставит отчёт в очередь; <c>false</c> — файл записать не удалось.</summary>
    public Task<bool> EnqueueAsync(BackupReport report, CancellationToken cancellationToken)
        => WriteAsync(_reports, report.BuildFileName(), BackupJson.Serialize(report), cancellationToken);

    /// <summary>
    /// The write result is not passed on here; a failure shows only in the log.
    /// </summary>
    public Task EnqueueStorageUsageAsync(StorageUsageReport usage, CancellationToken cancellationToken)
        => WriteAsync(_usage, usage.BuildFileName(), BackupJson.Serialize(usage), cancellationToken);

    /// <summary>Файлы отчётов в очереди, старые первыми.</summary>
    public IReadOnlyList<string> GetPending() => List(_reports);

    public IReadOnlyList<string> GetPendingStorageUsage() => List(_usage);

    public void Remove(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("Файл очереди отчётов {Path} не удалён: {Message}", path, ex.Message);
        }
    }

    /// <summary>Убирает из очереди то, что лежит дольше <paramref name="retention"/>: центр уже не ждёт.</summary>
    public void RemoveExpired(TimeSpan retention)
    {
        // Example: now minus 3 days gives the cutoff; any file last written before that moment is
        // removed.
        var before = _timeProvider.GetUtcNow() - retention;
        foreach (var path in GetPending().Concat(GetPendingStorageUsage()))
        {
            if (File.GetLastWriteTimeUtc(path) < before.UtcDateTime)
            {
                // The day count is truncated, so a retention of 36 hours logs 1.
                _logger.LogWarning("Отчёт {Path} не отправлен за {Days} дн и удалён из очереди", Path.GetFileName(path), (int)retention.TotalDays);
                Remove(path);
            }
        }
    }

    /// <summary>
    /// A missing folder yields an empty list, not an exception; the ordinal name order breaks ties
    /// between equal write times.
    /// </summary>
    private static IReadOnlyList<string> List(string folder)
        => Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder, "*.json").OrderBy(File.GetLastWriteTimeUtc).ThenBy(p => p, StringComparer.Ordinal).ToList()
            : [];

    private async Task<bool> WriteAsync(string folder, string name, string json, CancellationToken cancellationToken)
    {
        var path = Path.Combine(folder, name);
        // The .tmp suffix keeps a half-written file out of the *.json listing.
        var temporary = path + ".tmp";
        try
        {
            Directory.CreateDirectory(folder);
            // Written beside and renamed, so the uploader never reads half a file.
            await File.WriteAllTextAsync(temporary, json, cancellationToken);
            // Overwriting replaces an existing file with the same name, such as a report with the
            // same id enqueued again.
            File.Move(temporary, path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors become false; other exceptions, including cancellation,
            // propagate.
            _logger.LogError("Отчёт не поставлен в очередь ({Path}): {Message}", path, ex.Message);
            return false;
        }
    }
}
