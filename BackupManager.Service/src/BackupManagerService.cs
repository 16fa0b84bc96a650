/*
 * Does the work behind the window calls: jobs, settings and secrets, history and logs, licence,
 * updates, database and 1C discovery, and capacity reports. Most calls are handed straight to an
 * injected repository or engine. Writes to settings pass through _settingsLock, so each
 * read-modify-write of AppSettings finishes before the next one starts. Job copy, export and
 * import move secret values along with the job definitions, because a job holds only secret ids.
 * The log lines of one run are found by scanning the newest service log files for a per-run tag.
 */
using BackupManager.Application.Backup;
using BackupManager.Application.Jobs;
using BackupManager.Application.Licensing;
using BackupManager.Application.Maintenance;
using BackupManager.Application.Reporting;
using BackupManager.Application.Restore;
using BackupManager.Application.Retention;
using BackupManager.Application.Scheduling;
using BackupManager.Application.Storage;
using BackupManager.Application.Updates;
using BackupManager.Application.Watchdog;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Ipc;
using BackupManager.Core.Licensing;
using BackupManager.Core.Model;
using BackupManager.Core.Security;
using BackupManager.Core.Updates;
using BackupManager.Infrastructure.FileSystem;
using Microsoft.Extensions.Logging;
using Serilog.Core;
using Serilog.Events;

namespace BackupManager.Service;

/// <summary>
/// Служба для окон: одна на процесс, за каждым подключением стоит своя <c>ServiceSession</c>, которая
/// проверяет права. Здесь — только сама работа: задания, настройки, история, журналы, лицензия, обновления.
/// </summary>
public sealed partial class BackupManagerService(
    IJobRepository jobs,
    ISettingsRepository settings,
    ISecretStore secrets,
    IHistoryStore history,
    IChainSnapshotStore chains,
    IAppPaths paths,
    BackupCoordinator coordinator,
    SchedulerEngine scheduler,
    BackupWatchdog watchdog,
    LogMaintenanceService logs,
    ReportOutbox outbox,
    ObservedCapacityStore capacity,
    LicenseService license,
    UpdateService updates,
    IDatabaseBackup databases,
    IOneCBackup oneC,
    IStorageProviderFactory storages,
    StorageFolderBrowser folders,
    RemoteBackupBrowser remoteBackups,
    BackupVerifier verifier,
    RestoreEngine restoreEngine,
    IRestoreRegistry restores,
    OperationRegistry operations,
    LoggingLevelSwitch logLevel,
    TimeProvider timeProvider,
    ILoggerFactory loggerFactory,
    ILogger<BackupManagerService> logger) : IBackupManagerService
{
    /// <summary>
    /// Three-part assembly version, for example 2.4.1 from 2.4.1.0. It falls back to "1.0.0" when
    /// the assembly carries no version.
    /// </summary>
    private static readonly string Version =
        typeof(BackupManagerService).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>Изменения пароля администратора идут по одному: иначе одно затёрло бы другое.</summary>
    private readonly SemaphoreSlim _settingsLock = new(1, 1);

    /// <summary>
    /// Settings are read on every call, so the pause flag reflects the last save.
    /// </summary>
    public async Task<ServiceStatus> GetStatusAsync(CancellationToken cancellationToken) => new()
    {
        Version = Version,
        RunningJobs = coordinator.RunningJobs.Count,
        SchedulerPaused = (await settings.GetAsync(cancellationToken)).Scheduler.Paused,
        PendingReports = outbox.GetPending().Count,
    };

    // --- Задания ---

    public async Task<IReadOnlyList<JobSummary>> GetJobsAsync(CancellationToken cancellationToken)
    {
        // Settings are read once and shared by every watchdog evaluation in the loop.
        var current = await settings.GetAsync(cancellationToken);
        var result = new List<JobSummary>();
        foreach (var job in await jobs.GetAllAsync(cancellationToken))
        {
            // Jobs are evaluated one after another, each awaited in turn, so the time taken grows
            // with the number of jobs.
            var health = await watchdog.EvaluateAsync(job, current, cancellationToken);
            result.Add(new JobSummary
            {
                JobId = job.Id,
                Name = job.Name,
                ClientName = job.ClientName,
                IsRunning = coordinator.IsRunning(job.Id),
                Health = health.State,
                LastSuccessUtc = health.LastSuccessUtc,
                NextRunUtc = scheduler.GetNextRun(job),
                Storages = job.AllStorages.Select(s => s.Describe()).ToList(),
                DatabaseServer = job.Database?.Describe(),
            });
        }

        return result;
    }

    public Task<BackupJob?> GetJobAsync(Guid jobId, CancellationToken cancellationToken) =>
        jobs.GetAsync(jobId, cancellationToken);

    /// <summary>
    /// Shared by the job-id entry points, so a deleted job yields a ConfigurationException with a
    /// readable message instead of null.
    /// </summary>
    private async Task<BackupJob> RequireJobAsync(Guid jobId, CancellationToken cancellationToken) =>
        await jobs.GetAsync(jobId, cancellationToken)
            ?? throw new Core.Errors.ConfigurationException("Задание не найдено: возможно, его уже удалили.", $"Нет задания {jobId}.");

    public async Task SaveJobAsync(BackupJob job, CancellationToken cancellationToken)
    {
        // Validation runs before any read or write, so an invalid job leaves the repository
        // untouched.
        JobValidator.EnsureValid(job);
        // The stored version, which is null for a new job, goes with the incoming job to
        // JobRemoteFolder.PinLegacyFolder. The job that call returns is what gets saved.
        var existing = await jobs.GetAsync(job.Id, cancellationToken);
        await jobs.SaveAsync(JobRemoteFolder.PinLegacyFolder(existing, job), cancellationToken);
        logger.LogInformation("Задание «{JobName}» ({JobId}) сохранено", job.Name, job.Id);
    }

    /// <summary>Копии на хранилищах остаются; состав цепочки задания забывается.</summary>
    public async Task DeleteJobAsync(Guid jobId, CancellationToken cancellationToken)
    {
        // The job is removed first, then its chain snapshot.
        await jobs.DeleteAsync(jobId, cancellationToken);
        await chains.DeleteAsync(jobId, cancellationToken);
        logger.LogInformation("Задание {JobId} удалено", jobId);
    }

    /// <summary>
    /// Копия задания для редактора: новое имя и id, свои id секретов (значения перенесены). Не сохраняется.
    /// </summary>
    public async Task<BackupJob> PrepareJobCopyAsync(Guid jobId, CancellationToken cancellationToken)
    {
        // All current job names are passed with the source name to JobCopyName.Next, which picks
        // the copy's name.
        var all = await jobs.GetAllAsync(cancellationToken);
        var source = await RequireJobAsync(jobId, cancellationToken);

        async Task<string> CopySecretAsync(string secretId)
        {
            // A null or empty id is returned as it is, so a target without a password stays
            // without one.
            if (string.IsNullOrEmpty(secretId))
                return secretId;
            var dot = secretId.LastIndexOf('.');
            // Keeps the part before the last dot and appends a new 32-hex-digit GUID, so
            // "job.storage.abc" becomes "job.storage." plus the new GUID. An id with no dot, or
            // with its only dot at the start, gets the GUID appended to the whole id.
            var copy = (dot > 0 ? secretId[..dot] : secretId) + "." + Guid.NewGuid().ToString("N");
            // The new id is returned even when the source secret has no value, so the copy never
            // shares the original's id.
            if (await secrets.GetAsync(secretId, cancellationToken) is { } value)
                await secrets.SetAsync(copy, value, cancellationToken);
            return copy;
        }

        async Task<StorageTarget> CopyStorageAsync(StorageTarget target) =>
            target with { PasswordSecretId = await CopySecretAsync(target.PasswordSecretId) };

        // Additional storages and 1C bases are copied one by one in their original order, and each
        // gets its own secret id.
        var additional = new List<StorageTarget>();
        foreach (var target in source.AdditionalStorages)
            additional.Add(await CopyStorageAsync(target));
        var bases = new List<OneCBase>();
        foreach (var oneCBase in source.OneC?.Bases ?? [])
            bases.Add(oneCBase with { PasswordSecretId = await CopySecretAsync(oneCBase.PasswordSecretId) });

        // The record is copied with a with expression, so fields not listed here are taken from
        // the source as they are. Database, OneC and the archive password stay null when the
        // source has none.
        return source with
        {
            Id = Guid.NewGuid(),
            Name = JobCopyName.Next(source.Name, all.Select(j => j.Name)),
            Storage = await CopyStorageAsync(source.Storage),
            AdditionalStorages = additional,
            Database = source.Database is { } database
                ? database with { PasswordSecretId = await CopySecretAsync(database.PasswordSecretId) }
                : null,
            OneC = source.OneC is { } oneCSource ? oneCSource with { Bases = bases } : null,
            ArchivePasswordSecretId = source.ArchivePasswordSecretId is { } archive ? await CopySecretAsync(archive) : null,
        };
    }

    public async Task<string> ExportJobsAsync(IReadOnlyList<Guid> jobIds, bool includePasswords, CancellationToken cancellationToken)
    {
        // Ids that match no job are ignored. The selected jobs keep the repository's order, not
        // the order of jobIds.
        var selected = (await jobs.GetAllAsync(cancellationToken)).Where(j => jobIds.Contains(j.Id)).ToList();
        Dictionary<string, string>? passwords = null;
        if (includePasswords)
        {
            passwords = [];
            // Distinct avoids reading a secret twice when several jobs or storages share an id.
            // Secrets without a value are left out of the map.
            foreach (var secretId in selected.SelectMany(SecretIdsOf).Distinct())
                if (await secrets.GetAsync(secretId, cancellationToken) is { } value)
                    passwords[secretId] = value;
        }

        // passwords is null when passwords were not requested, and it may be empty when they were
        // requested but none are stored.
        return JobTransfer.Export(selected, passwords);
    }

    /// <summary>
    /// Only parses the file and builds a plan against the existing jobs; nothing is written.
    /// </summary>
    public async Task<IReadOnlyList<JobImportPlanItem>> PreviewJobImportAsync(string fileContent, CancellationToken cancellationToken) =>
        JobTransfer.BuildPlan(JobTransfer.Parse(fileContent), await jobs.GetAllAsync(cancellationToken));

    /// <summary>Задания из файла сохраняются (с тем же id — поверх), пароли из файла — в их секреты.</summary>
    public async Task<int> ImportJobsAsync(string fileContent, CancellationToken cancellationToken)
    {
        var file = JobTransfer.Parse(fileContent);
        foreach (var entry in file.Jobs)
        {
            var job = entry.Job!;
            await SetIfGivenAsync(job.Storage.PasswordSecretId, entry.Password);
            // Passwords are matched to storages by position, and the shorter list sets how many
            // are written. For example, three storages and two passwords set only the first two.
            for (var i = 0; i < job.AdditionalStorages.Count && i < entry.AdditionalPasswords.Count; i++)
                await SetIfGivenAsync(job.AdditionalStorages[i].PasswordSecretId, entry.AdditionalPasswords[i]);
            await SetIfGivenAsync(job.Database?.PasswordSecretId, entry.DatabasePassword);
            await SetIfGivenAsync(job.ArchivePasswordSecretId, entry.ArchivePassword);
            for (var i = 0; i < (job.OneC?.Bases.Count ?? 0) && i < entry.OneCPasswords.Count; i++)
                await SetIfGivenAsync(job.OneC!.Bases[i].PasswordSecretId, entry.OneCPasswords[i]);
            // The job's secrets are written before the job itself. If a later entry throws, the
            // jobs saved before it stay saved.
            await jobs.SaveAsync(job, cancellationToken);
        }

        logger.LogInformation("Загружено заданий из файла: {Count}", file.Jobs.Count);
        return file.Jobs.Count;

        async Task SetIfGivenAsync(string? secretId, string? value)
        {
            // A missing id or an empty password is skipped, so an import never clears an existing
            // secret.
            if (string.IsNullOrEmpty(secretId) || string.IsNullOrEmpty(value))
                return;
            // The same internal-id check as in SetSecretAsync, applied to every id that comes from
            // the file.
            SecretIds.EnsureNotInternal(secretId, "пароль задания");
            await secrets.SetAsync(secretId, value, cancellationToken);
        }
    }

    /// <summary>
    /// Collects the password secret ids a job refers to across its storages, database, archive and
    /// 1C bases, dropping null and empty ones. Duplicates remain; ExportJobsAsync removes them with
    /// Distinct.
    /// </summary>
    private static IEnumerable<string> SecretIdsOf(BackupJob job) =>
        job.AllStorages.Select(s => s.PasswordSecretId)
            .Append(job.Database?.PasswordSecretId)
            .Append(job.ArchivePasswordSecretId)
            .Concat(job.OneC?.Bases.Select(b => b.PasswordSecretId) ?? [])
            .Where(id => !string.IsNullOrEmpty(id))!;

    // --- Настройки и секреты ---

    public Task<AppSettings> GetSettingsAsync(CancellationToken cancellationToken) => settings.GetAsync(cancellationToken);

    /// <summary>
    /// Окно держит только скрытый раздел администратора, поэтому он остаётся сохранённым; уровень журнала
    /// применяется сразу, интервалы циклов — со следующего прохода.
    /// </summary>
    public async Task SaveSettingsAsync(AppSettings updated, CancellationToken cancellationToken)
    {
        // The same lock as UpdateSettingsAsync, so a full save and a partial change cannot
        // interleave their reads and writes.
        await _settingsLock.WaitAsync(cancellationToken);
        try
        {
            var stored = await settings.GetAsync(cancellationToken);
            // Administration is always taken from the stored settings, whatever the window sent.
            await settings.SaveAsync(updated with { Administration = stored.Administration }, cancellationToken);
        }
        finally
        {
            _settingsLock.Release();
        }

        // Runs after the lock is released. Case is ignored, so "debug" matches Debug. An unknown
        // level name leaves the current level unchanged.
        if (Enum.TryParse<LogEventLevel>(updated.Logging.MinimumLevel, ignoreCase: true, out var level))
            logLevel.MinimumLevel = level;
        logger.LogInformation("Настройки сохранены");
    }

    /// <summary>Пустое значение удаляет секрет; внутренние секреты программы окну недоступны.</summary>
    public async Task SetSecretAsync(string secretId, string? secretValue, CancellationToken cancellationToken)
    {
        // The check runs first, for deletions as well as for writes.
        SecretIds.EnsureNotInternal(secretId, "секрет");
        if (string.IsNullOrEmpty(secretValue))
            await secrets.DeleteAsync(secretId, cancellationToken);
        else
            await secrets.SetAsync(secretId, secretValue, cancellationToken);
    }

    public Task SetSchedulerPausedAsync(bool paused, CancellationToken cancellationToken) =>
        UpdateSettingsAsync(s => s with { Scheduler = s.Scheduler with { Paused = paused } }, cancellationToken);

    /// <summary>
    /// Reads, changes and saves the settings under _settingsLock, so a change such as pausing the
    /// scheduler is not lost to a save running in parallel.
    /// </summary>
    private async Task UpdateSettingsAsync(Func<AppSettings, AppSettings> change, CancellationToken cancellationToken)
    {
        await _settingsLock.WaitAsync(cancellationToken);
        try
        {
            await settings.SaveAsync(change(await settings.GetAsync(cancellationToken)), cancellationToken);
        }
        finally
        {
            _settingsLock.Release();
        }
    }

    // --- История и журналы ---

    public Task<IReadOnlyList<BackupRunRecord>> GetBackupHistoryAsync(Guid? jobId, int limit, CancellationToken cancellationToken) =>
        history.GetBackupRunsAsync(jobId, limit, cancellationToken);

    public Task<IReadOnlyList<RestoreRecord>> GetRestoreHistoryAsync(int limit, CancellationToken cancellationToken) =>
        history.GetRestoresAsync(limit, cancellationToken);

    /// <summary>
    /// Reads only the newest service log by write time. With no log directory or no matching files,
    /// the result is empty.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetRecentLogAsync(int lines, CancellationToken cancellationToken) =>
        ServiceLogFiles().FirstOrDefault() is { } newest
            ? await TextFileTail.ReadLastLinesAsync(newest, lines, cancellationToken)
            : [];

    /// <summary>Строки журнала одного запуска: они помечены его id (см. <see cref="ServiceHost.LogTemplate"/>).</summary>
    public async Task<IReadOnlyList<string>> GetRunLogAsync(Guid runId, int maxLines, CancellationToken cancellationToken)
    {
        var tag = RunTag(runId);
        var found = new List<string>();
        // Walks at most the seven newest files, newest first, and reads each one in full.
        foreach (var file in ServiceLogFiles().Take(7))
        {
            var lines = await TextFileTail.ReadLastLinesAsync(file, int.MaxValue, cancellationToken);
            // Matches from each older file are placed in front, so the list stays oldest first.
            // Scanning stops once maxLines lines have been collected.
            found.InsertRange(0, lines.Where(l => l.Contains(tag, StringComparison.Ordinal)));
            if (found.Count >= maxLines)
                break;
        }

        // Keeps the last maxLines lines and removes the tag from each. For example, maxLines 100
        // with 150 lines found keeps the newest 100.
        return found.TakeLast(maxLines).Select(l => l.Replace(tag, string.Empty, StringComparison.Ordinal)).ToList();
    }

    /// <summary>
    /// Formats as "[run:", then the id as 32 hex digits, then "] " with a trailing space.
    /// GetRunLogAsync both searches for and removes this exact text.
    /// </summary>
    internal static string RunTag(Guid runId) => $"[run:{runId:N}] ";

    /// <summary>
    /// Matches files that start with ServiceHost.LogFilePrefix and end in .log, newest write time
    /// first. A missing directory gives an empty sequence rather than an exception.
    /// </summary>
    private IEnumerable<string> ServiceLogFiles() =>
        Directory.Exists(paths.LogsDirectory)
            ? new DirectoryInfo(paths.LogsDirectory).GetFiles(ServiceHost.LogFilePrefix + "*.log")
                .OrderByDescending(f => f.LastWriteTimeUtc).Select(f => f.FullName)
            : [];

    public async Task<LogUsageInfo> GetLogUsageAsync(CancellationToken cancellationToken)
    {
        var usage = logs.GetUsage();
        var logging = (await settings.GetAsync(cancellationToken)).Logging;
        // The retention text is built from the current logging settings, for example "30 дн." and
        // "500 МБ".
        return new LogUsageInfo
        {
            FileCount = usage.FileCount,
            TotalSizeBytes = usage.TotalSizeBytes,
            Directory = paths.LogsDirectory,
            RetentionSummary = $"Хранятся {logging.RetainedDays} дн., всего не больше {logging.MaxTotalSizeMegabytes} МБ",
        };
    }

    public Task<LogCleanupInfo> ClearLogsAsync(CancellationToken cancellationToken)
    {
        // Runs synchronously, and its result is wrapped in a completed task.
        var result = logs.ClearAll();
        return Task.FromResult(new LogCleanupInfo { RemovedFileCount = result.RemovedFileCount, FreedBytes = result.FreedBytes });
    }

    // --- Лицензия, обновления, базы данных и 1С ---

    public Task<LicenseInfo> GetLicenseAsync(CancellationToken cancellationToken) => license.GetInfoAsync(cancellationToken);

    public Task<LicenseKeyResult> SetLicenseKeyAsync(string? key, CancellationToken cancellationToken) =>
        license.SetKeyAsync(key, cancellationToken);

    public Task<LicenseKeyResult> CheckLicenseOnlineAsync(bool includeTrial, CancellationToken cancellationToken) =>
        license.CheckOnlineAsync(includeTrial, cancellationToken);

    /// <summary>
    /// Returns the last known update state without checking; CheckForUpdateAsync calls CheckAsync
    /// instead.
    /// </summary>
    public Task<UpdateInfo> GetUpdateAsync(CancellationToken cancellationToken) => Task.FromResult(updates.Current);

    public Task<UpdateInfo> CheckForUpdateAsync(CancellationToken cancellationToken) => updates.CheckAsync(cancellationToken);

    /// <summary>
    /// StartInstall runs synchronously, and the state it returns is wrapped in a completed task.
    /// </summary>
    public Task<UpdateInfo> InstallUpdateAsync(CancellationToken cancellationToken) => Task.FromResult(updates.StartInstall());

    public Task<IReadOnlyList<DatabaseInfo>> ListDatabasesAsync(DatabaseSource source, CancellationToken cancellationToken) =>
        databases.ListDatabasesAsync(source, cancellationToken);

    public Task<IReadOnlyList<OneCBaseInfo>> ListOneCBasesAsync(CancellationToken cancellationToken) =>
        oneC.FindBasesAsync(cancellationToken);

    // --- Место на FTP-серверах, которое измеряет окно ---

    /// <summary>Серверы FTP/FTPS из заданий: их размер диска служба сама не узнает.</summary>
    public async Task<IReadOnlyList<string>> GetCapacityHostsAsync(CancellationToken cancellationToken) =>
        (await jobs.GetAllAsync(cancellationToken))
            .SelectMany(j => j.AllStorages)
            .Where(s => s.Kind is StorageKind.Ftp or StorageKind.Ftps or StorageKind.FtpsExplicit && !string.IsNullOrWhiteSpace(s.Host))
            .Select(s => s.Host)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Stores what the window measured, stamped with the current UTC time from timeProvider.
    /// </summary>
    public Task ReportObservedCapacityAsync(string host, long totalBytes, long freeBytes, CancellationToken cancellationToken)
    {
        capacity.Report(host, totalBytes, freeBytes, timeProvider.GetUtcNow());
        return Task.CompletedTask;
    }

    // Права сессии знает ServiceSession: до службы эти вызовы не доходят.
    public Task<AccessInfo> GetAccessAsync(CancellationToken cancellationToken) => Task.FromResult(new AccessInfo());

    /// <summary>
    /// A no-op in the shared service.
    /// </summary>
    public Task EndAdminSessionAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
