using BackupManager.Application.Serialization;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Errors;
using BackupManager.Application.Licensing;
using BackupManager.Core.Model;
using BackupManager.Core.Storage;
using Microsoft.Extensions.Logging;

namespace BackupManager.Application.Reporting;

/// <summary>
/// Отправляет отчёты из локальной очереди в хранилище заданий — в папку <c>reports</c> рядом с данными.
/// </summary>
public sealed class ReportUploader
{
    private readonly IStorageProviderFactory _storageFactory;
    private readonly IJobRepository _jobs;
    private readonly ReportOutbox _outbox;
    private readonly MachineIdentityService _identity;
    private readonly LicenseService _license;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<ReportUploader> _logger;

    public ReportUploader(
        IStorageProviderFactory storageFactory,
        IJobRepository jobs,
        ReportOutbox outbox,
        MachineIdentityService identity,
        LicenseService license,
        TimeProvider timeProvider,
        ILogger<ReportUploader> logger)
    {
        _storageFactory = storageFactory;
        _jobs = jobs;
        _outbox = outbox;
        _identity = identity;
        _license = license;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <summary>Отправить все пригодные отчёты; возвращает число отправленных. Недосланные ждут следующего прогона.</summary>
    public async Task<int> UploadPendingAsync(AppSettings settings, CancellationToken cancellationToken)
    {
        _outbox.RemoveExpired(settings.Reporting.OutboxRetention);

        var pending = _outbox.GetPending();
        // Returns early only when both reports and storage measurements are empty; measurements
        // alone still need the job list and storage setup below.
        if (pending.Count == 0 && _outbox.GetPendingStorageUsage().Count == 0)
        {
            return 0;
        }

        // Хранилища, выбранные пользователем: отдельное — все отчёты туда; без него, но с
        // откатом — отчёты уходят на хранилища своих заданий.
        var dedicated = ReportingStorage.Dedicated(settings.Reporting);
        // A dedicated storage chosen but not filled in keeps everything queued, measurements
        // included, because the method returns before UploadStorageUsageAsync.
        if (ReportingStorage.UsesDedicated(settings.Reporting) && dedicated is null)
        {
            _logger.LogError(
                "Отчётов в очереди: {Count}. Выбрано отдельное хранилище отчётов, но оно не заполнено — отчёты остаются в очереди. Заполните его в настройках программы",
                pending.Count);
            return 0;
        }

        var fallback = ReportingStorage.HasFallback(settings.Reporting);
        // Jobs are loaded only when they can serve as a target: dedicated storage without fallback
        // needs none, so the list stays empty.
        var jobs = ReportingStorage.UsesDedicated(settings.Reporting) && !fallback
            ? Array.Empty<BackupJob>()
            : await _jobs.GetAllAsync(cancellationToken);
        // Without a dedicated storage and without jobs there is no target; ResolveStorage would
        // also fail on jobs[0] of an empty list.
        if (dedicated is null && jobs.Count == 0)
        {
            _logger.LogWarning("Отчётов в очереди: {Count}, но заданий нет — отправлять их некуда", pending.Count);
            return 0;
        }

        var sent = 0;
        var byStorage = new Dictionary<string, List<(string Path, BackupReport Report, StorageTarget Target)>>(
            StringComparer.Ordinal);
        // The job list for reports is read even when jobs were skipped above, so the client's job
        // list is still attached when reports go only to the dedicated storage.
        var allJobs = await AllJobsForListAsync(jobs, cancellationToken);
        foreach (var path in pending)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var report = TryRead(path);
            if (report is null)
            {
                continue;
            }

            // Список заданий — записи того же клиента (ClientName), с включённостью. Свой список,
            // что мог прийти с задания, затирается.
            report = WithJobList(report, allJobs);

            // Отчёт уходит на общее хранилище отчётов, если оно есть, иначе — на хранилище
            // задания, которое его породило.
            var target = dedicated ?? ResolveStorage(report, jobs);
            // The grouping key joins kind, host:port, user and root path, so reports for the same
            // storage share one connection; two targets that differ only in other fields land in
            // the same group and are uploaded with the first one's settings.
            var key = $"{target.Kind}|{target.Host}:{target.Port}|{target.Username}|{target.RemoteRootPath}";
            if (!byStorage.TryGetValue(key, out var group))
            {
                group = [];
                byStorage[key] = group;
            }

            group.Add((path, report, target));
        }

        // Недосланные на своё хранилище отчёты при включённом откате уходят на хранилища заданий.
        var unsent = new List<(string Path, BackupReport Report, StorageTarget Target)>();
        foreach (var (_, group) in byStorage)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var done = await UploadGroupAsync(group, cancellationToken);
            sent += done;
            // UploadGroupAsync sends items in list order and stops at the first failure, so the
            // returned count is exactly the prefix that was delivered; Skip(done) therefore yields
            // precisely the unsent tail. Example: a group of 5 that fails on the third returns 2,
            // and items 3–5 go on to the fallback.
            unsent.AddRange(group.Skip(done));
        }

        if (fallback && unsent.Count > 0 && jobs.Count > 0)
        {
            sent += await UploadToFallbackAsync(unsent, jobs, cancellationToken);
        }

        await UploadStorageUsageAsync(dedicated, jobs, fallback, cancellationToken);

        return sent;
    }

    /// <summary>
    /// Полный список заданий для центра — включённые и отключённые.
    /// Если список уже получен — он в полном составе.
    /// </summary>
    private async Task<IReadOnlyList<BackupJob>?> AllJobsForListAsync(
        IReadOnlyList<BackupJob> jobs, CancellationToken cancellationToken)
    {
        // A non-empty list is already the full set from GetAllAsync and is reused rather than read
        // twice.
        if (jobs.Count > 0)
        {
            return jobs;
        }

        try
        {
            return await _jobs.GetAllAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Список заданий для центра не прочитан: отчёты уйдут без него");
            // Null, not an empty list, tells WithJobList to leave each report's own list as is; an
            // empty list would clear it.
            return null;
        }
    }

    /// <summary>
    /// Список заданий отчёта — задания того же клиента (ClientName), включённые и отключённые.
    /// Нет данных — список не затирается.
    /// </summary>
    public static BackupReport WithJobList(BackupReport report, IReadOnlyList<BackupJob>? jobs)
        => jobs is null
            ? report
            : report with
            {
                Jobs = jobs
                    .Where(j => string.Equals(j.ClientName?.Trim() ?? string.Empty,
                        report.ClientName?.Trim() ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                    .Select(j => new ReportedJob(j.Id, j.Name, j.Enabled))
                    .ToList(),
            };

    /// <summary>
    /// Откат хранилища отчётов: хранилище центра не отвечает, но отчёт должен дойти — он уходит
    /// на хранилище своего задания.
    /// </summary>
    private async Task<int> UploadToFallbackAsync(
        List<(string Path, BackupReport Report, StorageTarget Target)> unsent,
        IReadOnlyList<BackupJob> jobs,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "Центр отчётов напрямую не ответил: отчётов {Count} уходят на хранилища заданий", unsent.Count);
        var sent = 0;
        foreach (var group in unsent
                     .Select(item => (item.Path, item.Report, Target: ResolveStorage(item.Report, jobs)))
                     .GroupBy(
                         item => $"{item.Target.Kind}|{item.Target.Host}:{item.Target.Port}|{item.Target.Username}|{item.Target.RemoteRootPath}",
                         StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            sent += await UploadGroupAsync([.. group], cancellationToken);
        }

        return sent;
    }

    /// <summary>
    /// Залить отчёты одного хранилища. Возвращает сколько принято; остальные остаются в очереди.
    /// </summary>
    private async Task<int> UploadGroupAsync(
        List<(string Path, BackupReport Report, StorageTarget Target)> group,
        CancellationToken cancellationToken)
    {
        var target = group[0].Target;
        var reportsFolder = ReportingStorage.ReportsFolder(target);
        var sent = 0;

        try
        {
            await using var provider = await _storageFactory.CreateAsync(target, cancellationToken);
            await provider.EnsureDirectoryAsync(reportsFolder, cancellationToken);

            var any = group[0].Report;
            // Identity preparation and the license offer run once per storage, before any item,
            // and use the first report's client name and version for the whole group; if they
            // throw, the group counts zero sent.
            await _identity.PrepareAsync(provider, reportsFolder, any.ClientName, any.AppVersion, cancellationToken);

            await _license.OfferGrantAsync(provider, reportsFolder, cancellationToken);

            foreach (var (path, report, _) in group)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var signed = await _identity.SignAsync(report, cancellationToken);
                var bytes = System.Text.Encoding.UTF8.GetBytes(BackupJson.Serialize(signed));
                var remotePath = RemotePath.Combine(reportsFolder, signed.BuildFileName());
                var uploadingPath = remotePath + ".uploading";

                // Сначала заливка под служебным именем, потом переименование.
                using (var source = new MemoryStream(bytes))
                {
                    await provider.UploadAsync(
                        source, uploadingPath, bytes.LongLength, progress: null, cancellationToken);
                }

                // The rename happens only after the full upload, so a file appears under its final
                // name only complete; an interrupted upload leaves only a ".uploading" name
                // behind, which crash recovery counts in RemovedStaleUploads.
                await provider.RenameAsync(uploadingPath, remotePath, cancellationToken);

                // Удалить только доставленное; неразобранное уже убрано при чтении.
                _outbox.Remove(path);
                sent++;
            }

            _logger.LogInformation(
                "Отправлено отчётов в центр: {Count}, хранилище {Host}:{Port}",
                sent, target.Host, target.Port);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The user-facing message of BackupManagerException is logged in place of the raw
            // exception text; cancellation is not caught and propagates to the caller.
            var reason = ex is BackupManagerException bm ? bm.UserMessage : ex.Message;
            _logger.LogWarning(
                "Отчёты не отправлены на {Host}:{Port} ({Sent} из {Total}): {Reason}",
                target.Host, target.Port, sent, group.Count, reason);
        }

        return sent;
    }

    /// <summary>
    /// Отправить замеры занятости хранилищ заданий: каждый — на отдельное хранилище отчётов,
    /// если оно есть, иначе на хранилище задания замера. Одно хранилище не отвечает — остальные
    /// замеры всё равно уходят. Обработанное удаляется из очереди.
    /// </summary>
    private async Task UploadStorageUsageAsync(
        StorageTarget? dedicated, IReadOnlyList<BackupJob> jobs, bool fallback, CancellationToken cancellationToken)
    {
        var paths = _outbox.GetPendingStorageUsage();
        if (paths.Count == 0)
        {
            return;
        }

        var items = new List<(string Path, StorageUsageReport Usage, StorageTarget Target)>();
        foreach (var path in paths)
        {
            // A file that cannot be read or parsed leaves usage null and is removed below rather
            // than retried.
            StorageUsageReport? usage = null;
            try
            {
                usage = BackupJson.Deserialize<StorageUsageReport>(File.ReadAllText(path));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                _logger.LogWarning(ex, "Замер хранилища «{Path}» не прочитан и удалён из очереди", path);
            }

            var job = usage is null ? null : jobs.FirstOrDefault(j => j.Id == usage.JobId);
            var target = dedicated ?? job?.Storage
                         ?? (jobs.Count > 0 ? jobs[0].Storage : null);
            if (usage is null || target is null)
            {
                _outbox.Remove(path);
                continue;
            }

            items.Add((path, usage, target));
        }

        // Замеры одного хранилища — одной заливкой (как отчёты); недоступное не задерживает
        // остальные.
        foreach (var group in items.GroupBy(
                     i => $"{i.Target.Kind}|{i.Target.Host}:{i.Target.Port}|{i.Target.Username}|{i.Target.RemoteRootPath}",
                     StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var target = group.First().Target;
            var uploaded = await TryUploadStorageUsageAsync(target, [.. group], cancellationToken);
            // The job fallback for measurements applies only when the failed target is of Hub
            // kind, and each measurement goes only to a job storage of a different kind, so the
            // same unreachable service is not retried.
            if (!uploaded && fallback && target.Kind == StorageKind.Hub)
            {
                // Хранилище отчётов не ответило: каждый замер уходит на хранилище своего задания,
                // если оно другого вида.
                foreach (var item in group)
                {
                    var job = jobs.FirstOrDefault(j => j.Id == item.Usage.JobId);
                    if (job is not null && job.Storage.Kind != StorageKind.Hub)
                    {
                        await TryUploadStorageUsageAsync(job.Storage, [item], cancellationToken);
                    }
                }
            }

            // Попытка засчитана и в удачном, и в неудачном случае: новые замеры набегут к
            // следующему отчёту о резервном копировании.
            foreach (var item in group)
            {
                _outbox.Remove(item.Path);
            }
        }
    }

    /// <summary>Отправить замеры занятости хранилища; true — все замеры отправлены.</summary>
    private async Task<bool> TryUploadStorageUsageAsync(
        StorageTarget target,
        List<(string Path, StorageUsageReport Usage, StorageTarget Target)> items,
        CancellationToken cancellationToken)
    {
        try
        {
            var reportsFolder = ReportingStorage.ReportsFolder(target);
            await using var provider = await _storageFactory.CreateAsync(target, cancellationToken);
            await provider.EnsureDirectoryAsync(reportsFolder, cancellationToken);

            foreach (var (_, rawUsage, _) in items)
            {
                var signed = await _identity.SignStorageUsageAsync(rawUsage, cancellationToken);
                var bytes = System.Text.Encoding.UTF8.GetBytes(BackupJson.Serialize(signed));
                var remotePath = RemotePath.Combine(reportsFolder, signed.BuildFileName());
                var uploadingPath = remotePath + ".uploading";

                // Замер получает боевое имя только после переименования.
                using (var source = new MemoryStream(bytes))
                {
                    await provider.UploadAsync(
                        source, uploadingPath, bytes.LongLength, progress: null, cancellationToken);
                }

                await provider.RenameAsync(uploadingPath, remotePath, cancellationToken);
            }

            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            var reason = ex is BackupManagerException bm ? bm.UserMessage : ex.Message;
            _logger.LogWarning(
                "Замеры хранилищ ({Count}) не отправлены на {Host}:{Port}: {Reason}",
                items.Count, target.Host, target.Port, reason);
            return false;
        }
    }

    /// <summary>Хранилище задания, породившего отчёт; при отсутствии — хранилище первого задания.</summary>
    private static StorageTarget ResolveStorage(BackupReport report, IReadOnlyList<BackupJob> jobs)
        => (jobs.FirstOrDefault(j => j.Id == report.JobId) ?? jobs[0]).Storage;

    private BackupReport? TryRead(string path)
    {
        try
        {
            var report = BackupJson.Deserialize<BackupReport>(File.ReadAllText(path));
            if (report is not null)
            {
                return report;
            }

            _logger.LogWarning("Отчёт «{Path}» не разобран и удалён из очереди", path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            _logger.LogWarning(ex, "Отчёт «{Path}» прочитать не удалось и он удалён из очереди", path);
        }

        // Any report that cannot be read or parsed, or parses to null, is dropped from the queue
        // so it does not fail again on every run.
        _outbox.Remove(path);
        return null;
    }
}
