/*
 * Prepares state at startup after an abnormal exit, in three steps run in order. First it deletes
 * leftover temporary files of known patterns. Next it marks history runs that are still Queued or
 * Running as failed. Last it asks the retention service to clear stale uploads on every storage of
 * every enabled job. A file that cannot be deleted, or a storage whose cleanup fails, becomes a
 * text warning in the result instead of stopping recovery, while cancellation still propagates.
 * The result lists the removed paths, the interrupted run ids, the enabled jobs whose interrupted
 * run had a scheduled time, and the number of removed uploads.
 */
using BackupManager.Core.Abstractions;
using BackupManager.Core.Errors;
using BackupManager.Core.Model;
using BackupManager.Application.Retention;
using Microsoft.Extensions.Logging;

namespace BackupManager.Application.Recovery;

/// <summary>Восстановление после сбоя или прерывания службы.</summary>
public sealed class CrashRecoveryService
{
    private readonly IAppPaths _paths;
    private readonly IHistoryStore _history;
    private readonly IRetentionService _retention;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<CrashRecoveryService> _logger;

    public CrashRecoveryService(IAppPaths paths, IHistoryStore history, IRetentionService retention,
        TimeProvider timeProvider, ILogger<CrashRecoveryService> logger)
    {
        _paths = paths; _history = history; _retention = retention; _timeProvider = timeProvider; _logger = logger;
    }

    /// <summary>Подготавливает состояние к запуску, когда предыдущий процесс завершился некорректно.</summary>
    public async Task<CrashRecoveryResult> RunAsync(IReadOnlyList<BackupJob> jobs, CancellationToken cancellationToken)
    {
        var warnings = new List<string>();
        var removedFiles = CleanupLocalTemp(jobs, warnings);
        var (interrupted, interruptedScheduledJobs) = await MarkInterruptedRunsAsync(jobs, cancellationToken);
        var staleUploads = await CleanupStaleUploadsAsync(jobs, warnings, cancellationToken);
        // One summary line is logged, and only when some step actually changed something.
        if (removedFiles.Count > 0 || interrupted.Count > 0 || staleUploads > 0)
            _logger.LogInformation("Восстановление после сбоя: удалено временных файлов {Files}, прерванных запусков {Runs}, незавершённых загрузок {Uploads}",
                removedFiles.Count, interrupted.Count, staleUploads);
        return new()
        {
            RemovedLocalFiles = removedFiles,
            InterruptedRuns = interrupted,
            InterruptedScheduledJobs = interruptedScheduledJobs,
            RemovedStaleUploads = staleUploads,
            Warnings = warnings
        };
    }

    /// <summary>
    /// Удаляет только файлы известных программных шаблонов во временных каталогах программы и заданий.
    /// Пользовательские файлы не удаляются, потому что не имеют неизменяемого служебного имени.
    /// </summary>
    private List<string> CleanupLocalTemp(IReadOnlyList<BackupJob> jobs, ICollection<string> warnings)
    {
        var removed = new List<string>();
        // The application temp directory is scanned for *.tmp and the restore temp directory for
        // *.zip.
        List<(string Directory, string Pattern)> locations =
        [
            (_paths.TempDirectory, "*.tmp"),
            (_paths.RestoreTempDirectory, "*.zip")
        ];
        // Only non-blank, rooted job temp directories are used, so relative paths are ignored.
        // They are made absolute and deduplicated case-insensitively.
        foreach (var directory in jobs.Select(j => j.TempDirectory)
            .Where(d => !string.IsNullOrWhiteSpace(d) && Path.IsPathRooted(d))
            .Select(d => Path.GetFullPath(d.Trim()))
            .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // A job directory that matches one of the application locations is not added a second
            // time and keeps that location's pattern. A job pointing at the restore temp
            // directory, for example, is scanned only for *.zip.
            if (!locations.Any(t => string.Equals(Path.GetFullPath(t.Directory), directory, StringComparison.OrdinalIgnoreCase)))
                locations.Add((directory, "*.tmp"));
        }

        foreach (var (directory, pattern) in locations)
        {
            if (!Directory.Exists(directory)) continue;
            // Only *.tmp locations are searched one level down, inside the dralarex-run-* folders.
            var runFolders = pattern.EndsWith(".tmp", StringComparison.Ordinal)
                ? Directory.EnumerateDirectories(directory, "dralarex-run-*", SearchOption.TopDirectoryOnly).ToList()
                : [];
            // Files directly in the location and files inside each run folder are deleted with the
            // same pattern.
            foreach (var file in Directory.EnumerateFiles(directory, pattern, SearchOption.TopDirectoryOnly)
                .Concat(runFolders.SelectMany(folder => Directory.EnumerateFiles(folder, pattern, SearchOption.TopDirectoryOnly))))
            {
                try
                {
                    File.Delete(file);
                    removed.Add(file);
                    _logger.LogInformation("Удалён незавершённый временный файл {Path}", file);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // A file that cannot be deleted becomes a warning for the caller, and the loop
                    // goes on to the next file.
                    warnings.Add($"Не удалось удалить временный файл «{file}»: {exception.Message}");
                    _logger.LogWarning(exception, "Не удалось удалить временный файл {Path}", file);
                }
            }
        }

        // A second pass removes the run folders that the file deletions left empty. Folders that
        // still hold anything are kept.
        foreach (var directory in locations.Select(t => t.Directory).Where(Directory.Exists))
        {
            foreach (var folder in Directory.EnumerateDirectories(directory, "dralarex-run-*", SearchOption.TopDirectoryOnly))
            {
                // Emptiness is checked first because Directory.Delete without the recursive flag
                // only removes empty folders.
                try { if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    _logger.LogWarning(exception, "Не удалось удалить пустую папку запуска {Path}", folder);
                }
            }
        }
        return removed;
    }

    private async Task<(List<Guid> Interrupted, List<Guid> ScheduledJobs)> MarkInterruptedRunsAsync(IReadOnlyList<BackupJob> jobs, CancellationToken cancellationToken)
    {
        var interrupted = new List<Guid>();
        var scheduledJobs = new List<Guid>();
        foreach (var job in jobs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only the runs returned for a count of 20 are inspected for this job.
            var runs = await _history.GetBackupRunsAsync(job.Id, 20, cancellationToken);
            foreach (var run in runs.Where(r => r.Status is BackupStatus.Queued or BackupStatus.Running))
            {
                // The run is copied with a Failed status and a Cancelled category. Each run is
                // stamped with its own current time.
                var updated = run with
                {
                    Status = BackupStatus.Failed,
                    CompletedAtUtc = _timeProvider.GetUtcNow(),
                    ErrorCategory = ErrorCategory.Cancelled,
                    ErrorMessage = "Резервное копирование было прервано: служба или компьютер завершили работу."
                };
                await _history.SaveBackupRunAsync(updated, cancellationToken);
                interrupted.Add(run.RunId);
                // A job is added at most once, and only when it is enabled and the interrupted run
                // had a scheduled time.
                if (run.ScheduledForUtc.HasValue && job.Enabled && !scheduledJobs.Contains(job.Id))
                    scheduledJobs.Add(job.Id);
                _logger.LogWarning("Запуск {RunId} задания «{JobName}» был прерван и отмечен как неуспешный", run.RunId, job.Name);
            }
        }
        return (interrupted, scheduledJobs);
    }

    private async Task<int> CleanupStaleUploadsAsync(IReadOnlyList<BackupJob> jobs, ICollection<string> warnings, CancellationToken cancellationToken)
    {
        var total = 0;
        // Disabled jobs are skipped. The cleanup is called once for each storage in AllStorages,
        // on the job as returned by OnStorage for that storage.
        foreach (var job in jobs.Where(j => j.Enabled).SelectMany(j => j.AllStorages.Select(j.OnStorage)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Cancellation is rethrown so that recovery stops. Any other failure affects only this
            // storage and is recorded as a warning.
            try { total += await _retention.CleanupStaleUploadsAsync(job, cancellationToken); }
            catch (OperationCanceledException) { throw; }
            catch (Exception exception)
            {
                // A BackupManagerException provides its UserMessage for the warning, and any other
                // exception its raw Message.
                var message = exception is BackupManagerException known ? known.UserMessage : exception.Message;
                warnings.Add($"Очистка незавершённых загрузок задания «{job.Name}» не выполнена: {message}");
                _logger.LogWarning(exception, "Не удалось очистить незавершённые загрузки задания «{JobName}»", job.Name);
            }
        }
        return total;
    }
}
