using System.Diagnostics;
using BackupManager.Application.Jobs;
using BackupManager.Application.Reporting;
using BackupManager.Application.Resilience;
using BackupManager.Application.Retention;
using BackupManager.Application.Storage;
using BackupManager.Application.Streams;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Errors;
using BackupManager.Core.Events;
using BackupManager.Core.Model;
using BackupManager.Core.Naming;
using BackupManager.Core.Security;
using BackupManager.Core.Storage;
using Microsoft.Extensions.Logging;

namespace BackupManager.Application.Backup;

/// <summary>
/// The heart of the program: scan sources, pack them into an archive,
/// verify it, deliver it to every selected storage, prove each copy on
/// the server, rotate the old ones and only then report success.
///
/// Sources, filters, archive, format, metadata and sidecar are all
/// shared by all selected storages; only transfer and retention are per
/// storage. The rule holds per storage too: if copying to a storage
/// fails, that storage's old copies stay untouched and its unfinished
/// upload is removed.
/// </summary>
public sealed class BackupEngine
{
    private readonly IFileScanner _scanner;
    private readonly IArchiveWriter _archiveWriter;
    private readonly IArchiveReader _archiveReader;
    private readonly IStorageProviderFactory _storageFactory;
    private readonly IHistoryStore _history;
    private readonly IChainSnapshotStore _chainSnapshots;
    private readonly ReportOutbox _reports;
    private readonly INotificationDispatcher _notifications;
    private readonly IRetentionService _retention;
    private readonly IAppPaths _paths;
    private readonly RetryExecutor _retry;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<BackupEngine> _logger;
    private readonly string _appVersion;
    private readonly IDatabaseBackup _databases;
    private readonly IShadowCopyService? _shadowCopies;
    private readonly IOneCBackup? _oneC;
    private readonly ISecretStore? _secrets;
    private readonly Func<string, IArchiveWriter>? _encryptedWriter;

    //  Long enough that a dead program cannot still hold a file open:
    //  a live one never leaves a leftover unfinished upload.
    public static readonly TimeSpan AbandonedUploadAge = TimeSpan.FromMinutes(15);
    //  Best-effort cleanup on a server that answers slowly: the leftover
    //  is swept up by the next stale-upload cleanup anyway, so the wait
    //  stays short.
    private static readonly TimeSpan PartialUploadCleanupTimeout = TimeSpan.FromSeconds(30);

    public BackupEngine(
        IFileScanner scanner,
        IArchiveWriter archiveWriter,
        IArchiveReader archiveReader,
        IStorageProviderFactory storageFactory,
        IHistoryStore history,
        IChainSnapshotStore chainSnapshots,
        ReportOutbox reports,
        INotificationDispatcher notifications,
        IRetentionService retention,
        IAppPaths paths,
        RetryExecutor retry,
        TimeProvider timeProvider,
        ILogger<BackupEngine> logger,
        string appVersion = "1.0.0",
        IDatabaseBackup? databases = null,
        IShadowCopyService? shadowCopies = null,
        IOneCBackup? oneC = null,
        ISecretStore? secrets = null,
        Func<string, IArchiveWriter>? encryptedWriter = null)
    {
        _secrets = secrets;
        _encryptedWriter = encryptedWriter;
        _shadowCopies = shadowCopies;
        _oneC = oneC;
        _scanner = scanner;
        _archiveWriter = archiveWriter;
        _archiveReader = archiveReader;
        _storageFactory = storageFactory;
        _history = history;
        _chainSnapshots = chainSnapshots;
        _reports = reports;
        _notifications = notifications;
        _retention = retention;
        _paths = paths;
        _retry = retry;
        _timeProvider = timeProvider;
        _logger = logger;
        _appVersion = appVersion;
        _databases = databases ?? new UnavailableDatabaseBackup();
    }

    public async Task<BackupRunResult> RunAsync(
        BackupJob job,
        BackupRunRequest request,
        AppSettings settings,
        IProgress<BackupProgress>? progress,
        CancellationToken cancellationToken)
    {
        var context = new RunContext(job, request, _timeProvider.GetUtcNow(), progress);

        _logger.LogInformation(
            "Запуск резервного копирования: задание «{JobName}» ({JobId}), запуск {RunId}, запланировано на {ScheduledFor}",
            job.Name, job.Id, request.RunId, request.ScheduledForUtc?.ToString("O") ?? "вручную");

        // SaveHistoryAsync catches every exception, including cancellation, so this line never
        // stops the run.
        await SaveHistoryAsync(context, BackupStatus.Running, cancellationToken);
        // Started goes out as soon as the running copy is recorded.
        await SafePublishAsync(new BackupStartedEvent
        {
            OccurredAtUtc = context.StartedAtUtc,
            JobId = context.Job.Id, JobName = context.Job.Name, RunId = context.Request.RunId,
            ScheduledForUtc = context.Request.ScheduledForUtc
        }, cancellationToken);

        BackupRunResult result;
        try
        {
            // Validation sits inside the try, so an invalid job still gets a Failed history row, a
            // failure event and a report.
            JobValidatorGuard(job);

            result = JobItems.IsPerItem(job)
                ? await ExecuteItemsAsync(context, settings, cancellationToken)
                : await ExecuteAsync(context, settings, cancellationToken);

            // Bookkeeping after the copy uses CancellationToken.None, so a stop requested at the
            // very end cannot drop the history, the event or the report.
            await SaveHistoryAsync(context, result.Status, CancellationToken.None, result);
            await PublishOutcomeAsync(context, result, CancellationToken.None);
            await ReportRunAsync(context, result, settings, CancellationToken.None);
            return result;
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning(
                "Резервное копирование отменено: задание «{JobName}», запуск {RunId}, фаза {Phase}",
                job.Name, request.RunId, context.Phase);

            result = BuildResult(context, BackupStatus.Cancelled);
            await SaveHistoryAsync(context, BackupStatus.Cancelled, CancellationToken.None, result);

            //  Cancelled is its own status: it is not a failure.
            await SafePublishAsync(new BackupCancelledEvent
            {
                OccurredAtUtc = _timeProvider.GetUtcNow(),
                JobId = job.Id, JobName = job.Name, RunId = request.RunId,
                CancelledPhase = context.Phase
            }, CancellationToken.None);

            await ReportRunAsync(context, result, settings, CancellationToken.None);
            // The final local archive is deleted too, because a cancelled copy is not kept
            // locally.
            CleanupLocalArtifacts(context, deleteFinalArchive: true);
            return result;
        }
        catch (Exception ex)
        {
            // Any exception that is not a BackupManagerException becomes Unknown with a generic
            // user message; its type and text go into the technical details.
            var category = ex is BackupManagerException typed ? typed.Category : ErrorCategory.Unknown;
            var userMessage = ex is BackupManagerException m ? m.UserMessage : "При выполнении резервного копирования произошла непредвиденная ошибка.";
            var technical = ex is BackupManagerException t ? t.TechnicalDetails : $"{ex.GetType().Name}: {ex.Message}";

            _logger.LogError(
                ex, "Резервное копирование не выполнено: задание «{JobName}», запуск {RunId}, фаза {Phase}, категория {Category}",
                job.Name, request.RunId, context.Phase, category);

            result = BuildResult(context, BackupStatus.Failed) with
            {
                ErrorCategory = category,
                ErrorMessage = userMessage,
                TechnicalDetails = technical,
                FailedPhase = context.Phase,
                Storages = context.Destinations.Any(d => d.Failure is not null)
                    ? DescribeDeliveries(context)
                    : Array.Empty<StorageDelivery>()
            };
            await SaveHistoryAsync(context, BackupStatus.Failed, CancellationToken.None, result);

            await SafePublishAsync(new BackupFailedEvent
            {
                OccurredAtUtc = _timeProvider.GetUtcNow(),
                JobId = job.Id, JobName = job.Name, RunId = request.RunId,
                Category = category, Reason = userMessage, TechnicalSummary = technical,
                AttemptsMade = context.AttemptsMade,
                MaxAttempts = job.Retry.MaxAttempts,
                FailedPhase = context.Phase
            }, CancellationToken.None);

            await ReportRunAsync(context, result, settings, CancellationToken.None);

            CleanupLocalArtifacts(context, deleteFinalArchive: true);
            return result;
        }
    }

    /// <summary>
    /// One copy per database/folder. One archive and its sidecar per
    /// element, a common batch id, per-element history rows, and retention
    /// that removes an old copy only when its own item succeeded. A wrong
    /// item does not darken the neighbours, and the job is failed only on
    /// the level of the whole batch.
    /// </summary>
    private async Task<BackupRunResult> ExecuteItemsAsync(
        RunContext context, AppSettings settings, CancellationToken cancellationToken)
    {
        var job = context.Job;
        IReadOnlyList<JobItem> items;
        // An empty selection means every non-system database on the server. The list is read at
        // run time, so a database added later is picked up without editing the job.
        if (job.Kind == JobKind.Databases && job.Database is { Databases.Count: 0 } database)
        {
            //  No databases chosen means all user databases: the list is taken
            //  from the server at run time.
            context.SetPhase(BackupPhase.Preparing);
            var found = await _databases.ListDatabasesAsync(database, cancellationToken);
            items = JobItems.ForDatabases(job, found.Where(d => !d.IsSystem).Select(d => d.Name).ToList());
        }
        else
        {
            items = JobItems.Of(job);
        }

        // This also fires when the server holds only system databases.
        if (items.Count == 0)
        {
            throw new BackupManagerException(ErrorCategory.Configuration,
                $"В задании нет ни одной из {(job.Kind == JobKind.Files ? "папок" : "баз")} для копии.",
                $"Задание «{job.Name}» ({job.Id}), вид {job.Kind}: список элементов пуст.");
        }

        var succeeded = new List<(JobItem Item, BackupRunResult Result)>();
        var failed = new List<(JobItem Item, Exception Error)>();

        foreach (var item in items)
        {
            // A stop between items leaves earlier items' copies in place and ends the batch as
            // Cancelled.
            cancellationToken.ThrowIfCancellationRequested();
            // Each item gets its own context, which means its own BackupId, archive name,
            // destinations, stopwatch and chain plan, while sharing the run request.
            var itemContext = new RunContext(item.Job, context.Request, _timeProvider.GetUtcNow(), context.Progress)
            {
                ItemName = item.Name
            };
            _logger.LogInformation(
                "Задание «{JobName}»: элемент «{Item}» — своя копия", job.Name, item.Name);

            try
            {
                succeeded.Add((item, await ExecuteAsync(itemContext, settings, cancellationToken)));
                // Items writing to the same host:port overwrite one another's readings, and the
                // last item wins.
                foreach (var left in itemContext.Measurements) context.Measurements[left.Key] = left.Value;
            }
            catch (OperationCanceledException)
            {
                // The item's local files are removed before the stop propagates, because the outer
                // cancel handler cleans only the batch context.
                CleanupLocalArtifacts(itemContext, deleteFinalArchive: true);
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Задание «{JobName}»: копия элемента «{Item}» не сохранена (фаза {Phase})",
                    job.Name, item.Name, itemContext.Phase);
                failed.Add((item, ex));
                CleanupLocalArtifacts(itemContext, deleteFinalArchive: true);
            }
        }

        context.SetPhase(BackupPhase.Finalizing);

        if (failed.Count > 0)
        {
            //  The batch counts as failed as a whole, but the copies that did
            //  succeed are real backups: their history rows already say Success.
            var names = string.Join("; ", failed.Select(f => $"«{f.Item.Name}» — {UserMessageOf(f.Error).TrimEnd('.')}"));
            var rest = succeeded.Count == 0 ? string.Empty : $" Остальные {succeeded.Count} сохранены и проверены: {string.Join(", ", succeeded.Select(d => $"«{d.Item.Name}»"))}.";
            throw new BackupManagerException(
                failed[0].Error is BackupManagerException typed ? typed.Category : ErrorCategory.Unknown,
                $"Не сохранены {failed.Count} из {items.Count} {(job.Kind == JobKind.Files ? "папок" : "баз")}: {names}. Старые копии этих {(job.Kind == JobKind.Files ? "папок" : "баз")} на месте.{rest}",
                string.Join(Environment.NewLine, failed.Select(f => $"«{f.Item.Name}»: {(f.Error is BackupManagerException t ? t.TechnicalDetails : $"{f.Error.GetType().Name}: {f.Error.Message}")}")));
        }

        var warnings = succeeded
            .SelectMany(d => items.Count > 1 ? d.Result.Warnings.Select(w => $"«{d.Item.Name}»: {w}") : d.Result.Warnings)
            .ToList();
        var aggregate = BuildResult(context,
            warnings.Count > 0 ? BackupStatus.CompletedWithWarnings : BackupStatus.Success);
        // This is always non-empty: items is non-empty and no item failed.
        var first = succeeded[0].Result;

        return aggregate with
        {
            BackupId = first.BackupId,
            ArchiveFileName = succeeded.Count == 1 ? first.ArchiveFileName : $"{succeeded.Count} архивов: {string.Join(", ", succeeded.Select(d => d.Item.Name))}",
            RemotePath = first.RemotePath,
            FileCount = succeeded.Sum(d => d.Result.FileCount),
            TotalBytes = succeeded.Sum(d => d.Result.TotalBytes),
            ArchiveSizeBytes = succeeded.Sum(d => d.Result.ArchiveSizeBytes),
            ArchiveSha256 = succeeded.Count == 1 ? first.ArchiveSha256 : null,
            BackupsKept = succeeded.Min(d => d.Result.BackupsKept),
            StoredBytes = succeeded.Sum(d => d.Result.StoredBytes),
            AttemptsMade = succeeded.Max(d => d.Result.AttemptsMade),
            Warnings = warnings,
            Storages = first.Storages
        };
    }

    /// <summary>
    /// One copy of the job: plan the chain, dump databases, scan, archive,
    /// verify, deliver to every storage, remember the chain's composition,
    /// apply retention per storage and build the result.
    /// </summary>
    private async Task<BackupRunResult> ExecuteAsync(
        RunContext context, AppSettings settings, CancellationToken cancellationToken)
    {
        var job = context.Job;

        context.Plan = await PlanChainAsync(context, cancellationToken);
        _logger.LogInformation(
            "Задание «{JobName}»: вид копии — {Type} ({Reason})",
            job.Name, context.Plan.Type, context.Plan.Reason);

        // The database dump rebuilds ScanSources from the job's own sources, while the 1C dump
        // appends to whatever ScanSources already holds, so the database dump has to run first or
        // the 1C folder would drop out of the archive.
        if (job.Database is { } database)
            await DumpDatabasesAsync(context, database, cancellationToken);

        if (job.OneC is { Bases.Count: > 0 } oneC)
            await DumpOneCAsync(context, oneC, cancellationToken);

        ArchiveCreationResult creation;
        //  The shadow copy lives only while the sources are read.
        await using (var shadow = await PrepareShadowCopyAsync(context, cancellationToken))
        {
            context.SetPhase(BackupPhase.Scanning);
            var (fileCount, totalBytes) = await CountSourcesAsync(context, cancellationToken);
            _logger.LogInformation(
                "Задание «{JobName}»: к копированию отобрано {FileCount} файлов, {TotalBytes} байт",
                job.Name, fileCount, totalBytes);

            context.SetPhase(BackupPhase.Preparing);
            EnsureFreeSpace(job, totalBytes);

            context.SetPhase(BackupPhase.CreatingArchive);
            creation = await CreateArchiveAsync(context, cancellationToken);
        }

        EnsureSourcesPresent(context, creation);

        context.SetPhase(BackupPhase.VerifyingArchive);
        await VerifyArchiveAsync(context, settings, cancellationToken);
        // Promotion comes before the dump folders are deleted because their contents now live only
        // in the verified archive. If verification fails, CleanupLocalArtifacts removes the dumps
        // instead.
        PromoteTempArchive(context);
        DeleteDatabaseDirectory(context);

        // This check runs after the archive is verified but before any upload, so nothing reaches
        // a storage. The catch in RunAsync then deletes the local archive.
        if (job.FailOnUnreadableSourceFile && context.SkippedFiles.Count > 0)
        {
            throw new BackupManagerException(ErrorCategory.StorageFull,
                $"{context.SkippedFiles.Count} файлов не удалось прочитать, а задание требует считать это ошибкой.",
                "Список пропущенных файлов: " + string.Join("; ", context.SkippedFiles.Take(20)));
        }

        await DeliverToStoragesAsync(context, cancellationToken);
        var delivered = context.Destinations.Where(d => d.Delivery is not null).ToList();

        // The composition is saved right after delivery and before retention. It uses
        // CancellationToken.None, so a stop requested during delivery cannot leave a stored copy
        // without its record.
        await SaveChainSnapshotAsync(context, CancellationToken.None);

        context.SetPhase(BackupPhase.ApplyingRetention);
        foreach (var destination in delivered)
        {
            destination.Retention = await ApplyRetentionAsync(context, destination, cancellationToken);
            if (destination.Retention?.OursBytes is { } ours)
            {
                // The key is host:port only, so two storages on the same host and port share one
                // entry and the later one overwrites the earlier.
                context.Measurements[$"{destination.Storage.Host}:{destination.Storage.Port}"] =
                    (ours, destination.Retention.Capacity, destination.Retention.StorageId);
            }
            await RemoveAbandonedUploadsAsync(context, destination, cancellationToken);
        }

        CleanupLocalArtifacts(context, deleteFinalArchive: true);

        context.SetPhase(BackupPhase.Finalizing);
        var warnings = BuildWarnings(context);
        var status = warnings.Count > 0 ? BackupStatus.CompletedWithWarnings : BackupStatus.Success;
        // The delivered list is never empty here: DeliverToStoragesAsync throws when no storage
        // received the copy. The first delivered storage in the job's order supplies the run's
        // path, hash and retention counts.
        var first = delivered[0];

        return BuildResult(context, status) with
        {
            BackupId = context.BackupId,
            ArchiveFileName = context.ArchiveFileName,
            RemotePath = first.Delivery!.FinalRemotePath,
            FileCount = creation.FileCount,
            TotalBytes = creation.TotalBytes,
            ArchiveSizeBytes = creation.ArchiveSizeBytes,
            ArchiveSha256 = first.Delivery.Sha256,
            BackupsKept = first.Retention?.Kept ?? 0,
            StoredBytes = first.Retention?.KeptBytes ?? 0,
            Warnings = warnings,
            Storages = DescribeDeliveries(context)
        };
    }

    private async Task PublishOutcomeAsync(RunContext context, BackupRunResult result, CancellationToken cancellationToken)
    {
        // Only a successful result publishes here; the failure and cancellation events come from
        // RunAsync's handlers.
        if (!result.IsSuccessful)
            return;

        await SafePublishAsync(new BackupSucceededEvent
        {
            OccurredAtUtc = result.CompletedAtUtc,
            JobId = context.Job.Id, JobName = context.Job.Name, RunId = result.RunId,
            BackupId = result.BackupId,
            ArchiveFileName = result.ArchiveFileName ?? "(без имени)",
            ArchiveSizeBytes = result.ArchiveSizeBytes,
            Duration = result.Duration,
            BackupsKept = result.BackupsKept,
            Warnings = result.Warnings
        }, cancellationToken);

        //  Warnings also go out as an event of their own, next to the
        //  success event.
        if (result.Warnings.Count > 0)
        {
            await SafePublishAsync(new BackupWarningEvent
            {
                OccurredAtUtc = result.CompletedAtUtc,
                JobId = context.Job.Id, JobName = context.Job.Name, RunId = result.RunId,
                Warnings = result.Warnings
            }, cancellationToken);
        }
    }

    /// <summary>
    /// A notification layer failure must never override the verdict on the
    /// copy: the copy is already stored and proven, and the error carried
    /// out of the run would either fail it or skip cleanup.
    /// </summary>
    private async Task SafePublishAsync(BackupManager.Core.Events.NotificationEvent notificationEvent, CancellationToken cancellationToken)
    {
        try
        {
            await _notifications.PublishAsync(notificationEvent, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Не удалось поставить уведомление {Kind} в очередь; на результат копирования это не влияет",
                notificationEvent.Kind);
        }
    }

    /// <summary>
    /// Queues the run report and one usage row per storage whose usage was
    /// measured during this run.
    /// </summary>
    private async Task ReportRunAsync(RunContext context, BackupRunResult result, AppSettings settings, CancellationToken cancellationToken)
    {
        if (!settings.Reporting.Enabled)
            return;

        //  Like a notification, a report that cannot be queued never overrides
        //  the verdict on the copy or skips the cleanup after it.
        try
        {
            var report = ReportFactory.FromBackupRun(context.Job, new BackupRunResultView
            {
                RunId = result.RunId,
                BackupId = result.BackupId,
                Status = result.Status,
                StartedAtUtc = result.StartedAtUtc,
                CompletedAtUtc = result.CompletedAtUtc,
                BackupType = context.PlanOrFull.Type,
                FileCount = result.FileCount,
                TotalBytes = result.TotalBytes,
                ArchiveSizeBytes = result.ArchiveSizeBytes,
                ArchiveFileName = result.ArchiveFileName,
                RemotePath = result.RemotePath,
                ArchiveSha256 = result.ArchiveSha256,
                BackupsKept = result.BackupsKept,
                StoredBytes = result.StoredBytes,
                AttemptsMade = result.AttemptsMade,
                ErrorCategory = result.ErrorCategory,
                ErrorMessage = result.ErrorMessage,
                TechnicalDetails = result.TechnicalDetails,
                Warnings = result.Warnings,
                Storages = result.Storages.Where(d => d.Delivered).Select(d => d.Storage).ToList()
            }, Environment.MachineName, _appVersion, _timeProvider.GetUtcNow());

            await _reports.EnqueueAsync(report, cancellationToken);

            //  One usage row per storage this copy delivered to, keyed by its
            //  host:port. Both numbers were measured during the copy.
            foreach (var (key, (ours, capacity, storageId)) in context.Measurements)
            {
                await _reports.EnqueueStorageUsageAsync(new StorageUsageReport
                {
                    ReportId = Guid.NewGuid(),
                    MeasuredAtUtc = _timeProvider.GetUtcNow(),
                    ClientName = context.Job.ClientName,
                    MachineName = Environment.MachineName,
                    JobId = context.Job.Id,
                    JobName = context.Job.Name,
                    // «host:port» of the storage.
                    StorageHost = key,
                    OursBytes = ours,
                    TotalBytes = capacity?.TotalBytes,
                    FreeBytes = capacity?.FreeBytes,
                    CapacitySource = capacity?.Source,
                    StorageId = storageId,
                    AppVersion = _appVersion
                }, cancellationToken);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Не удалось поставить отчёт о запуске {RunId} в очередь; на результат копирования это не влияет",
                result.RunId);
        }
    }

    /// <summary>
    /// Chain state behind a «Полная, если…/Раз в неделю» job.
    /// The plan is made once per copy: retrying the delivery reuses the
    /// same archive and the same base.
    /// </summary>
    private async Task<BackupChainPlan> PlanChainAsync(RunContext context, CancellationToken cancellationToken)
    {
        // A job set to always make full copies never reads the history.
        if (context.Job.Type == BackupType.Full)
            return BackupChainPlanner.Full(context.BackupId, "в задании выбрана полная копия");

        BackupChainPlan plan;
        try
        {
            var records = await _history.GetSuccessfulRunsWithArchiveAsync(context.Job.Id, cancellationToken);
            plan = BackupChainPlanner.Plan(context.Job, context.BackupId, records);
        }
        catch (Exception ex)
        {
            //  Un-readable history is no reason to lose the backup itself:
            //  a full copy is guaranteed to contain every file.
            _logger.LogWarning(ex,
                "Не удалось прочитать историю задания «{JobName}», будет создана полная копия",
                context.Job.Name);
            return BackupChainPlanner.Full(context.BackupId, "историю прочитать не удалось");
        }

        // A planner result that is full, or that has no chain links, needs no storage check and no
        // snapshot.
        if (plan.Type == BackupType.Full || plan.Chain.Count == 0)
            return plan;

        //  A copy that is added to a chain also has to be restorable, so the
        //  base plus every increment between that base and this copy is
        //  confirmed to be on the storage: the history record alone does not
        //  prove that. A storage that cannot be reached is not a missing
        //  copy when there are other storages; the run fails only if no
        //  storage answered.
        plan = await EnsureChainOnStorageAsync(context, plan, cancellationToken);
        if (plan.Type == BackupType.Full)
            return plan;

        //  The local snapshot of the chain's composition decides which files
        //  the increment compares against.
        return await EnsureChainSnapshotAsync(context, plan, cancellationToken);
    }

    /// <summary>
    /// Loads the remembered composition of the chain. Without it, or when
    /// it belongs to another chain, a full copy is made instead.
    /// </summary>
    private async Task<BackupChainPlan> EnsureChainSnapshotAsync(RunContext context, BackupChainPlan plan, CancellationToken cancellationToken)
    {
        var snapshot = await _chainSnapshots.GetAsync(context.Job.Id, cancellationToken);
        // A snapshot from another chain describes files the new base does not contain, so an
        // increment against it could skip changed files.
        if (snapshot is null || snapshot.ChainId != plan.ChainId)
        {
            _logger.LogInformation("Задание «{JobName}»: сведений о составе прежних копий нет, создаётся полная копия",
                context.Job.Name);
            return BackupChainPlanner.Full(context.BackupId, "нет сведений о составе прежних копий, начинаем цепочку заново");
        }

        context.ChainFiles = snapshot.Files;
        return plan;
    }

    /// <summary>
    /// Records what this run put on the storage right after its delivery
    /// succeeded: a full copy REPLACES the composition, an increment
    /// MERGES into it, a differential copy leaves it as it is. The applied
    /// plan is the truth.
    /// </summary>
    private async Task SaveChainSnapshotAsync(RunContext context, CancellationToken cancellationToken)
    {
        var plan = context.PlanOrFull;
        if (plan.Type == BackupType.Differential)
            return;

        // A plan without a chain id starts a new chain whose id is this copy's BackupId.
        var chainId = plan.ChainId ?? context.BackupId;
        var seenAtUtc = _timeProvider.GetUtcNow();
        //  A file the copy skipped (locked, unreadable) was never archived,
        //  so it must not enter the composition: otherwise the next
        //  increment would count it as unchanged and silently skip it.
        var skipped = context.SkippedFiles.Select(s => s.Split(" — ", 2)[0])
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A chain entry is dropped when a skipped source path, with backslashes turned into
        // slashes, ends with the entry's archive path, compared without regard to case. With no
        // skipped files every archived entry is kept.
        var archived = context.ArchivedFiles
            .Where(f => skipped.Count == 0 || !skipped.Any(path => path.Replace('\\', '/').EndsWith(f.ArchivePath, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        //  A failure on this local file must not fail a successful run: the
        //  next copy will simply be a full one if the snapshot is missing.
        try
        {
            // A full copy replaces the remembered composition, and an increment merges into it.
            if (plan.Type == BackupType.Full)
                await _chainSnapshots.ReplaceAsync(context.Job.Id, chainId, archived, seenAtUtc, cancellationToken);
            else
                await _chainSnapshots.MergeAsync(context.Job.Id, chainId, archived, seenAtUtc, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Задание «{JobName}»: не удалось запомнить состав копии, следующая копия будет полной",
                context.Job.Name);
        }
    }

    /// <summary>
    /// Every copy of the chain (base plus all its increments) has to be on
    /// the selected storage, not just the base: otherwise the stamped copy
    /// is an increment sitting on a hole.
    /// </summary>
    private async Task<BackupChainPlan> EnsureChainOnStorageAsync(RunContext context, BackupChainPlan plan, CancellationToken cancellationToken)
    {
        var job = context.Job;
        var unreachable = new List<(Destination Destination, Exception Error)>();
        var lacking = new List<(Destination Destination, List<BackupChainLink> Missing)>();

        foreach (var destination in context.Destinations)
        {
            List<BackupChainLink> missing;
            try
            {
                //  The probe sees exactly what retention sees at this
                //  storage: on a shared path another job's archive must not
                //  satisfy the chain of this job.
                missing = await FindMissingLinksAsync(job.OnStorage(destination.Storage), plan, cancellationToken);
            }
            catch (Exception ex) when (context.SeveralStorages && ex is not OperationCanceledException)
            {
                //  An unreachable storage is no reason to lose the copy on
                //  the others.
                unreachable.Add((destination, ex));
                _logger.LogWarning(
                    "Задание «{JobName}»: хранилище {Storage} не ответило при проверке цепочки: {Reason}",
                    job.Name, destination.Title, DescribeFailure(ex));
                continue;
            }
            if (missing.Count > 0)
                lacking.Add((destination, missing));
        }

        // This can only be true with several storages, because the catch filter above lets a
        // single storage's error propagate straight out. Reaching this line therefore means every
        // one of several storages failed to answer.
        if (unreachable.Count == context.Destinations.Count)
        {
            //  Nothing to fall back to: the reasons of the destinations
            //  decide the category of the copy like every other total outage.
            foreach (var (destination, ex) in unreachable) destination.Failure = ex;
            throw NothingDelivered(context, unreachable);
        }
        if (lacking.Count == 0)
            return plan;

        //  Only the first storage's missing links are marked in the history.
        foreach (var (_, missing) in lacking.Where(l => l.Destination.Index == 0))
            foreach (var link in missing)
                await _history.MarkRemoteFileMissingAsync(link.RunId, cancellationToken);

        //  The first storage lacking links names the reason for the full copy.
        var (blocking, missingLinks) = lacking[0];
        _logger.LogWarning(
            "Задание «{JobName}»: на хранилище {Storage} нет копий цепочки ({Missing}) — копия «только изменения» была бы бесполезна, создаётся полная",
            job.Name, blocking.Title, string.Join(", ", missingLinks.Select(m => m.ArchiveFileName)));

        var where = context.SeveralStorages ? $"на хранилище «{blocking.Title}»" : "на хранилище";
        return BackupChainPlanner.Full(context.BackupId,
            missingLinks.Count == plan.Chain.Count
                ? $"прежних копий {where} нет, начинаем цепочку заново"
                : $"{where} не хватает копий цепочки ({missingLinks.Count}), начинаем цепочку заново");
    }

    /// <summary>
    /// The chain links whose archives are not among this job's own archives
    /// on the storage.
    /// </summary>
    private async Task<List<BackupChainLink>> FindMissingLinksAsync(BackupJob job, BackupChainPlan plan, CancellationToken cancellationToken)
    {
        await using var provider = await _storageFactory.CreateAsync(job.Storage, cancellationToken);
        var listing = await JobArchiveCatalog.ListAsync(provider, job, _logger, cancellationToken);
        // Only archives this job owns count, and file names are compared without regard to case.
        var present = listing.Owned.Select(f => f.File.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return plan.Chain.Where(link => !present.Contains(link.ArchiveFileName)).ToList();
    }

    /// <summary>
    /// One scan over all sources (or one element folder per-item mode):
    /// real errors are collected into <paramref name="issues"/> and reach
    /// metadata, report and notification through that one collector.
    /// </summary>
    private async IAsyncEnumerable<ScannedFile> ScanAsync(
        RunContext context, ICollection<ScanIssue> issues,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var since = context.PlanOrFull.ChangesSinceUtc;
        var known = context.ChainFiles;
        await foreach (var file in _scanner.ScanAsync(context.ScanSources, context.ScanFilters, issues, cancellationToken))
        {
            // The same change filter applies in both passes, so the free-space estimate and the
            // progress totals cover only the files a change-only copy will take.
            if (since.HasValue && !IsChanged(file, since.Value, known))
                continue;

            //  While the archive is written, every file it receives is
            //  recorded for the chain's composition.
            if (context.CollectArchivedFiles)
                context.ArchivedFiles.Add(new ChainFileEntry(file.ArchivePath, file.SizeBytes, file.LastWriteTimeUtc));

            yield return file;
        }
    }

    /// <summary>
    /// Whether a file belongs in a change-only copy: against the chain's
    /// known composition when there is one, otherwise by its timestamp.
    /// </summary>
    private static bool IsChanged(ScannedFile file, DateTimeOffset since, IReadOnlyDictionary<string, ChainFileEntry>? known)
    {
        if (known is null)
            return file.LastWriteTimeUtc > since;

        //  Against the known copies: a new path or new content counts as
        //  a change even if it carries an old timestamp.
        return !known.TryGetValue(file.ArchivePath, out var entry)
               || file.SizeBytes != entry.SizeBytes
               || file.LastWriteTimeUtc != entry.LastWriteTimeUtc;
    }

    private async Task<(long Files, long Bytes)> CountSourcesAsync(RunContext context, CancellationToken cancellationToken)
    {
        long files = 0, bytes = 0;

        await foreach (var file in ScanAsync(context, context.ScanIssues, cancellationToken))
        {
            files++;
            bytes += file.SizeBytes;

            // Progress is reported every 500 files, with the count so far as both the processed
            // and the total value.
            if (files % 500 == 0)
                context.Report(files, 0, files, bytes);
        }

        context.TotalFiles = files;
        context.TotalBytes = bytes;
        // The final count resets the processed values to zero before archiving begins.
        context.Report(0, 0, files, bytes);

        return (files, bytes);
    }

    private string ResolveTempDirectory(BackupJob job)
    {
        var path = job.TempDirectory;
        if (string.IsNullOrWhiteSpace(path))
            return _paths.TempDirectory;

        path = path.Trim();
        // Surrounding whitespace is trimmed before the check. A relative path is refused because
        // it would resolve against the service's working directory.
        if (!Path.IsPathRooted(path))
        {
            throw new ConfigurationException(
                "Папка для временного архива должна быть указана полным путём.",
                $"Задание «{job.Name}»: путь «{path}» не является полным (нет диска или сетевого корня).");
        }

        return Path.GetFullPath(path);
    }

    /// <summary>
    /// Refuse early, before writing the archive, rather than discovering
    /// at 40 % that the disk is full. The archive is bounded by the source
    /// size, so it is a sound bound; a safety margin is added on top.
    /// </summary>
    private void EnsureFreeSpace(BackupJob job, long requiredBytes)
    {
        var directory = ResolveTempDirectory(job);

        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(directory));
            // An empty root or a drive that is not ready skips the check rather than blocking the
            // copy.
            if (string.IsNullOrEmpty(root))
                return;

            var drive = new DriveInfo(root);
            if (!drive.IsReady)
                return;

            // The margin is 64 MiB. For example, 1 GiB of selected sources needs 1,073,741,824 +
            // 67,108,864 = 1,140,850,688 bytes free.
            const long safetyMargin = 64L * 1024 * 1024;
            var needed = requiredBytes + safetyMargin;
            if (drive.AvailableFreeSpace < needed)
            {
                throw new BackupManagerException(
                    ErrorCategory.StorageFull,
                    "На диске недостаточно свободного места для создания архива резервной копии.",
                    $"Каталог «{directory}» на диске «{drive.Name}»: доступно {drive.AvailableFreeSpace} байт, " +
                    $"требуется не менее {needed} байт.");
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            //  Could not determine free space: do not block, but warn.
            _logger.LogWarning(
                "Не удалось определить свободное место в {Path}: {Message}", directory, ex.Message);
        }
    }

    private async Task<ArchiveCreationResult> CreateArchiveAsync(RunContext context, CancellationToken cancellationToken)
    {
        var job = context.Job;
        var localTime = context.StartedAtUtc.ToLocalTime();

        //  Per-run subdirectory: writing straight into the shared temp
        //  directory let one job's temp sweep delete a file another job
        //  (or an interrupted run) was still using.
        var runDirectory = Path.Combine(ResolveTempDirectory(job), $"dralarex-run-{context.BackupId:N}");
        context.LocalRunDirectory = runDirectory;

        context.ArchiveFileName = ArchiveNaming.BuildArchiveFileName(job.Name, job.Id, localTime, context.PlanOrFull.Type, context.ItemName);
        // The archive is written under the .tmp name and gets its stable name only after it passes
        // verification.
        context.TempArchivePath = Path.Combine(runDirectory, context.ArchiveFileName + ".tmp");
        context.LocalArchivePath = Path.Combine(runDirectory, context.ArchiveFileName);

        try
        {
            Directory.CreateDirectory(runDirectory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            throw new BackupManagerException(ErrorCategory.StorageFull,
                "Не удалось подготовить папку для временного архива.",
                $"Каталог «{runDirectory}» задания «{job.Name}» создать не удалось: {ex.Message}", ex);
        }

        var metadata = new BackupMetadata
        {
            ItemName = context.ItemName,
            BackupId = context.BackupId,
            RunId = context.Request.RunId,
            JobId = job.Id,
            JobName = job.Name,
            CreatedAtUtc = context.StartedAtUtc,
            BackupType = context.PlanOrFull.Type,
            ChainId = context.PlanOrFull.ChainId,
            ChainIndex = context.PlanOrFull.ChainIndex,
            BaseArchiveFileName = context.PlanOrFull.BaseArchiveFileName,
            ChangesSinceUtc = context.PlanOrFull.ChangesSinceUtc,
            AppVersion = _appVersion,
            MachineName = Environment.MachineName,
            ArchiveFileName = context.ArchiveFileName,
            Sources = context.ScanSources
                .Select(s => new BackupSourceMetadata
                {
                    SourcePath = s.ArchiveRoot == "databases" && job.Database is { } database
                        ? database.Describe()
                        : s.ArchiveRoot == "1c" && job.OneC is { } oneC
                            ? oneC.Describe()
                            : job.Sources.FirstOrDefault(source => source.ArchiveRoot == s.ArchiveRoot)?.Path ?? s.Path,
                    ArchiveRoot = s.ArchiveRoot
                })
                .ToList(),
            Databases = context.Databases
        };

        var archiveWriter = _archiveWriter;
        if (job.ArchivePasswordSecretId is { Length: > 0 } secretId)
        {
            context.ArchivePassword = await ReadArchivePasswordAsync(job, secretId, cancellationToken);
            // A password with no encrypting writer available stops the run, so an archive is never
            // written without encryption when the job asks for it.
            archiveWriter = _encryptedWriter?.Invoke(context.ArchivePassword)
                ?? throw new BackupManagerException(ErrorCategory.Configuration,
                    "Шифрование архива недоступно в этой сборке программы.",
                    $"Задание «{job.Name}»: в движке нет записи зашифрованных архивов.");
            metadata = metadata with { Encrypted = true };
        }

        var archiveIssues = new List<ScanIssue>();
        context.CollectArchivedFiles = true;
        // This is a second, lazy scan over the same sources. Files can change between the counting
        // pass and this one, so progress totals come from the count and may differ from what is
        // archived.
        var files = ScanAsync(context, archiveIssues, cancellationToken);

        var writeProgress = new Progress<ArchiveWriteProgress>(p =>
            context.Report(p.FilesProcessed, p.BytesProcessed, context.TotalFiles, context.TotalBytes, currentFile: p.CurrentFile));

        var creation = await archiveWriter.CreateAsync(
            context.TempArchivePath, files, metadata, job.Compression, writeProgress, cancellationToken);
        //  Problems found while writing join the run's problems.
        foreach (var issue in archiveIssues) context.ScanIssues.Add(issue);
        context.CollectArchivedFiles = false;
        // Each entry is stored as "path — details"; SaveChainSnapshotAsync splits on that same " —
        // " separator to recover the path, so both places must keep the same format.
        foreach (var skipped in creation.SkippedFiles)
            context.SkippedFiles.Add($"{skipped.Path} — {skipped.Details}");

        context.Metadata = creation.Metadata;

        return creation;
    }

    private async Task VerifyArchiveAsync(RunContext context, AppSettings settings, CancellationToken cancellationToken)
    {
        var progress = new Progress<TransferProgress>(p =>
            context.Report(context.TotalFiles, p.BytesTransferred, context.TotalFiles, context.TotalBytes));

        var result = await _archiveReader.VerifyAsync(
            context.TempArchivePath, ArchiveVerificationLevel.Full, context.ArchivePassword, progress, cancellationToken);

        if (!result.Success)
        {
            throw new ArchiveException(
                "Созданный архив не прошёл проверку, копия не будет отправлена на хранилище.",
                $"Проверка «{context.TempArchivePath}» уровня {ArchiveVerificationLevel.Full} завершилась отказом: {result.FailureReason}");
        }

        _logger.LogInformation(
            "Архив проверен ({Level}): {EntryCount} записей, метаданные на месте",
            ArchiveVerificationLevel.Full, result.EntryCount);
    }

    /// <summary>
    /// The metadata hash and the history must describe the very file that
    /// is published, so the stable archive name is ready before upload.
    /// </summary>
    private void PromoteTempArchive(RunContext context)
    {
        try
        {
            // overwrite is true, so a file already sitting under the final name in this run's
            // folder is replaced rather than failing the move.
            File.Move(context.TempArchivePath, context.LocalArchivePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new BackupManagerException(
                ErrorCategory.StorageFull,
                "Не удалось подготовить архив к отправке.",
                $"Переименование «{context.TempArchivePath}» → «{context.LocalArchivePath}» не удалось: {ex.GetType().Name}: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// One copy of the same archive file, delivered to every selected
    /// storage independently. A storage that fails is left on its own
    /// reason; the others carry on. With one selected storage a failure
    /// there is the whole run's failure.
    /// </summary>
    private async Task DeliverToStoragesAsync(RunContext context, CancellationToken cancellationToken)
    {
        if (!context.SeveralStorages)
        {
            // With one storage nothing is caught here: its failure becomes the failure of the run.
            var only = context.Destinations[0];
            only.Delivery = await DeliverAsync(context, only, cancellationToken);
            return;
        }

        foreach (var destination in context.Destinations)
        {
            //  Once one storage holds the copy, a stop skips the remaining
            //  storages instead of failing the whole run.
            var published = context.Destinations.Any(d => d.Delivery is not null);
            // Cancellation skips a storage only once some earlier storage holds the copy. If the
            // stop comes before any storage has the copy, DeliverAsync throws
            // OperationCanceledException, neither catch below takes it, and the whole run ends as
            // Cancelled.
            if (published && cancellationToken.IsCancellationRequested)
            {
                // The storage gets an invented cancellation as its reason, so the report shows it
                // as not delivered with a stated cause.
                destination.Failure = new OperationCanceledException("Копирование остановлено до выгрузки на это хранилище.");
                continue;
            }

            try
            {
                destination.Delivery = await DeliverAsync(context, destination, cancellationToken);
            }
            catch (OperationCanceledException ex) when (published)
            {
                //  The copy is already stored elsewhere: this storage is
                //  listed as not delivered, like every other failure.
                destination.Failure = ex;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                destination.Failure = ex;
                _logger.LogError(ex,
                    "Задание «{JobName}»: копия не выгружена на хранилище {Storage} ({Reason}); остальные хранилища задания продолжают",
                    context.Job.Name, destination.Title, DescribeFailure(ex));
            }
        }

        //  Progress no longer names a storage.
        context.CurrentDestination = null;
        // The run reports the highest attempt count across all storages. For example, one storage
        // delivered on attempt 1 and another needed 3, so the run records 3.
        context.AttemptsMade = context.Destinations.Max(d => d.AttemptsMade);

        if (context.Destinations.All(d => d.Delivery is null))
        {
            throw NothingDelivered(context, context.Destinations
                .Select(d => (d, d.Failure ?? new InvalidOperationException("причина не записана")))
                .ToList());
        }
    }

    /// <summary>
    /// Connecting, creating the folder, uploading under the temporary name,
    /// proving it on the server, the rename and the sidecar — for one
    /// storage. After this returns the publication is closed and only
    /// retention is left; deleting for retention while publication is
    /// still possible would reproduce the only-copy failure mode.
    /// </summary>
    private async Task<DeliveryResult> DeliverAsync(RunContext context, Destination destination, CancellationToken cancellationToken)
    {
        context.CurrentDestination = destination;
        try
        {
            var result = await DeliverWithRetriesAsync(context, destination, cancellationToken);
            // Once this point is reached the temporary name has already been renamed to the final
            // one. Clearing the path leaves this storage with no leftover of its own for a later
            // cleanup to remove.
            destination.UploadingPath = null;
            return result;
        }
        catch
        {
            // This also runs on cancellation. RemovePartialUploadAsync uses its own timeout rather
            // than the run's token, so the leftover is still removed after a stop.
            await RemovePartialUploadAsync(destination);
            throw;
        }
    }

    /// <summary>
    /// Every attempt connects anew, uploads under the temporary name,
    /// checks the size on the server, renames to the final name, checks
    /// again and uploads the sidecar. The SHA-256 is computed from the
    /// bytes read for the upload.
    /// </summary>
    private async Task<DeliveryResult> DeliverWithRetriesAsync(RunContext context, Destination destination, CancellationToken cancellationToken)
    {
        var job = context.Job.OnStorage(destination.Storage);
        var storage = destination.Storage;

        var archiveSize = new FileInfo(context.LocalArchivePath).Length;

        // Retry limits come from the job as seen on this storage. Every attempt connects anew and
        // overwrites the attempt counters on both the run and the destination.
        return await _retry.ExecuteAsync(job.Retry,
            context.SeveralStorages ? $"доставка копии задания «{job.Name}» на {destination.Title}" : $"доставка копии задания «{job.Name}»",
            async (attempt, ct) =>
            {
                context.AttemptsMade = attempt;
                destination.AttemptsMade = attempt;
                context.SetPhase(BackupPhase.ConnectingToStorage);

                await using var provider = await _storageFactory.CreateAsync(storage, ct);
                var jobDirectory = await JobRemoteFolder.EnsureAsync(provider, job, ct);
                var uploadingPath = RemotePath.Combine(jobDirectory,
                    ArchiveNaming.BuildUploadingFileName(context.ArchiveFileName));
                var remoteFinalPath = RemotePath.Combine(jobDirectory, context.ArchiveFileName);
                // The path is recorded before the upload starts, so a failure in the middle of the
                // upload still leaves the partial file's name for RemovePartialUploadAsync.
                destination.UploadingPath = uploadingPath;

                string sha256;
                context.SetPhase(BackupPhase.UploadingArchive);
                // A fresh stream and a fresh hashing wrapper are opened on every attempt, so a
                // retried upload hashes the file again from its first byte.
                await using (var stream = new FileStream(context.LocalArchivePath, FileMode.Open, FileAccess.Read, FileShare.Read,
                                 bufferSize: 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous))
                {
                    //  Hashes the bytes as they are read for the upload:
                    //  the local file is not read a second time for hashing.
                    await using var hashing = new HashingReadStream(stream, leaveOpen: true);
                    var uploadProgress = new Progress<TransferProgress>(p =>
                        context.Report(context.TotalFiles, p.BytesTransferred, context.TotalFiles, archiveSize));
                    await provider.UploadAsync(hashing, uploadingPath, archiveSize, uploadProgress, ct);
                    sha256 = hashing.GetHashHex();
                }

                context.SetPhase(BackupPhase.VerifyingRemoteArchive);
                var uploaded = await provider.GetFileInfoAsync(uploadingPath, ct);
                if (uploaded is null)
                {
                    throw new StorageException(ErrorCategory.Archive,
                        "После загрузки файл на сервере не обнаружен.",
                        $"Файл «{uploadingPath}» отсутствует на {storage.Host}:{storage.Port} сразу после загрузки.");
                }
                // The size is checked under the temporary name, so a truncated upload never
                // receives the final name that retention and restore look for.
                if (uploaded.SizeBytes != archiveSize)
                {
                    throw new StorageException(ErrorCategory.Archive,
                        "Размер файла на сервере не совпал с размером созданного архива, копия не подтверждена.",
                        $"Файл «{uploadingPath}»: на сервере {uploaded.SizeBytes} байт, локально {archiveSize} байт.");
                }

                context.SetPhase(BackupPhase.PublishingArchive);
                await provider.RenameAsync(uploadingPath, remoteFinalPath, ct);

                var published = await provider.GetFileInfoAsync(remoteFinalPath, ct);
                if (published is null || published.SizeBytes != archiveSize)
                {
                    throw new StorageException(ErrorCategory.Archive,
                        "Не удалось подтвердить публикацию резервной копии на сервере.",
                        $"После переименования файл «{remoteFinalPath}» " +
                        (published is null ? "не найден." : $"имеет размер {published.SizeBytes} байт вместо {archiveSize}."));
                }

                //  The sidecar carries the archive hash and size next to
                //  the published archive.
                await UploadSidecarAsync(provider, jobDirectory, context, sha256, archiveSize, ct);

                _logger.LogInformation(
                    "Копия опубликована: {RemotePath}, {Size} байт, SHA-256 {Sha}{Storage}",
                    remoteFinalPath, archiveSize, sha256,
                    context.SeveralStorages ? $", хранилище {destination.Title}" : string.Empty);

                return new DeliveryResult(sha256, remoteFinalPath);
            },
            onRetry: info => context.Report(
                context.TotalFiles, 0, context.TotalFiles, context.TotalBytes,
                attempt: info.AttemptNumber + 1),
            cancellationToken);
    }

    /// <summary>
    /// When every selected storage failed the raised error still has a
    /// category: the common one if the reasons agree, otherwise the first
    /// storage's — and every reason stays in the message and in the
    /// technical details.
    /// </summary>
    private static BackupManagerException NothingDelivered(
        RunContext context, IReadOnlyList<(Destination Destination, Exception Error)> failures)
    {
        var categories = failures.Select(f => CategoryOf(f.Error)).Distinct().ToList();
        // When the reasons agree, their shared category is used; otherwise the first failure's
        // category wins. For example, Network and Network give Network, while Network followed by
        // Authentication gives Network. The failures list must not be empty, because failures[0]
        // is read.
        var category = categories.Count == 1 ? categories[0] : CategoryOf(failures[0].Error);
        return new BackupManagerException(
            category,
            "Копия не сохранена ни на одно хранилище: " + string.Join("; ",
                failures.Select(f => $"«{f.Destination.Title}» — {DescribeFailure(f.Error)}")),
            $"Задание «{context.Job.Name}», хранилищ {context.Destinations.Count}: " +
            string.Join(" | ", failures.Select(f => $"{f.Destination.Title}: {TechnicalOf(f.Error)}")),
            failures[0].Error);
    }

    private static ErrorCategory CategoryOf(Exception error)
        => error is BackupManagerException typed ? typed.Category : ErrorCategory.Unknown;

    private static string TechnicalOf(Exception error)
        => error is BackupManagerException typed ? typed.TechnicalDetails : $"{error.GetType().Name}: {error.Message}";

    private static string DescribeFailure(Exception? error)
        => error switch
        {
            null => "причина не записана",
            BackupManagerException typed => typed.UserMessage,
            OperationCanceledException => "выгрузка прервана: копирование остановлено.",
            _ => $"непредвиденная ошибка: {error.Message}"
        };

    internal static string UserMessageOf(Exception ex)
        => ex is BackupManagerException typed ? typed.UserMessage : ex.Message;

    /// <summary>
    /// Per-storage rows: with one storage the run's own fields say it all
    /// and the list is empty; with several, one row per destination.
    /// </summary>
    private static IReadOnlyList<StorageDelivery> DescribeDeliveries(RunContext context)
        => context.SeveralStorages
            ? context.Destinations.Select(d => new StorageDelivery
            {
                Index = d.Index,
                Storage = d.Title,
                Delivered = d.Delivery is not null,
                RemotePath = d.Delivery?.FinalRemotePath,
                AttemptsMade = d.AttemptsMade,
                BackupsKept = d.Retention?.Kept ?? 0,
                StoredBytes = d.Retention?.KeptBytes ?? 0,
                ErrorCategory = d.Failure is null ? null : CategoryOf(d.Failure),
                ErrorMessage = d.Failure is null ? null : DescribeFailure(d.Failure)
            }).ToList()
            : new List<StorageDelivery>();

    /// <summary>
    /// Removes the part of the current upload the program itself started.
    /// A file that never reached its final size would otherwise stay on the
    /// storage. Cleanup failures are suppressed; the stale-upload cleanup
    /// still sweeps older leftovers.
    /// </summary>
    private async Task RemovePartialUploadAsync(Destination destination)
    {
        var uploadingPath = destination.UploadingPath;
        // A null path means either the failure came before any upload started or the delivery
        // finished.
        if (uploadingPath is null)
            return;

        //  Its own short timeout, never the attempt's token: the run may
        //  already be cancelled and stopping with it would leave the very
        //  leftover this removal is supposed to take away.
        var storage = destination.Storage;
        using var shortTimeout = new CancellationTokenSource(PartialUploadCleanupTimeout);
        try
        {
            await using var provider = await _storageFactory.CreateAsync(storage, shortTimeout.Token);
            // The file is deleted only when it exists, so a failure that came before the upload
            // creates no error here.
            if (await provider.GetFileInfoAsync(uploadingPath, shortTimeout.Token) is not null)
            {
                //  Only inside the storage's root folder.
                await provider.DeleteFileAsync(
                    RemotePath.EnsureInside(storage.RemoteRootPath, uploadingPath, "удаление недоделанной копии"),
                    shortTimeout.Token);
                _logger.LogInformation("Недоделанный файл копии удалён с хранилища: {Path}", uploadingPath);
            }
        }
        catch (Exception ex)
        {
            var reason = ex is BackupManagerException typed
                ? typed.UserMessage
                : $"{ex.GetType().Name}: {ex.Message}";
            _logger.LogWarning(
                "Недоделанный файл копии {Path} на {Host} не удалён: {Reason}. Его уберёт следующая удачная копия",
                uploadingPath, storage.Host, reason);
        }
    }

    /// <summary>
    /// Per storage, best effort: leftovers of prior runs of this job that
    /// nothing is delivering to anymore. Never fails the copy that is
    /// already stored.
    /// </summary>
    private async Task RemoveAbandonedUploadsAsync(RunContext context, Destination destination, CancellationToken cancellationToken)
    {
        try
        {
            var removed = await _retention.CleanupStaleUploadsAsync(
                context.Job.OnStorage(destination.Storage), AbandonedUploadAge, cancellationToken);
            if (removed > 0)
            {
                _logger.LogInformation(
                    "Задание «{JobName}»: убрано недоделанных файлов прежних запусков: {Count}, хранилище {Storage}",
                    context.Job.Name, removed, destination.Title);
            }
        }
        catch (OperationCanceledException)
        {
            //  A stop ends only the cleanup: the copy is already stored.
        }
        catch (Exception ex)
        {
            //  Cleanup only — a leftover file on the server is no reason to
            //  lose a copy that is already stored and proven.
            _logger.LogWarning(
                ex, "Задание «{JobName}»: недоделанные файлы прежних запусков на {Storage} не убраны; копия при этом создана",
                context.Job.Name, destination.Title);
        }
    }

    /// <summary>
    /// Uploads the metadata sidecar next to the published archive, with the
    /// completion time, hash and size of the archive.
    /// </summary>
    private async Task UploadSidecarAsync(IStorageProvider provider, string jobDirectory, RunContext context, string sha256, long archiveSize, CancellationToken cancellationToken)
    {
        // The metadata is rebuilt on every attempt, so the completion time stored in the context
        // comes from the last sidecar upload.
        var metadata = (context.Metadata ?? throw new InvalidOperationException(
                "Метаданные копии не сформированы — создание архива должно было их заполнить."))
            with { CompletedAtUtc = _timeProvider.GetUtcNow(), ArchiveSha256 = sha256, ArchiveSizeBytes = archiveSize };
        context.Metadata = metadata;
        var json = Serialization.MetadataSerializer.Serialize(metadata);

        var sidecarPath = RemotePath.Combine(jobDirectory, ArchiveNaming.BuildSidecarFileName(context.ArchiveFileName));
        using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(json));
        await provider.UploadAsync(stream, sidecarPath, stream.Length, progress: null, cancellationToken);
    }

    /// <summary>
    /// Runs after the publication is closed: nothing is deleted while the
    /// new copy could still be missing on the server. A retention failure
    /// becomes a warning of the run, never its failure.
    /// </summary>
    private async Task<RetentionResult> ApplyRetentionAsync(RunContext context, Destination destination, CancellationToken cancellationToken)
    {
        try
        {
            return await _retention.ApplyAsync(
                context.Job.OnStorage(destination.Storage), cancellationToken, context.ArchiveFileName);
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning(
                "Очистка старых копий задания «{JobName}» прервана остановкой; продолжится при следующей копии",
                context.Job.Name);
            // Kept is 0 when retention failed or was stopped, so the run reports zero kept copies
            // even though the old copies are still on the storage.
            return new RetentionResult
            {
                Kept = 0,
                Warnings = ["Очистка старых копий прервана остановкой: она продолжится при следующей копии."]
            };
        }
        catch (Exception ex)
        {
            var reason = ex is BackupManagerException typed
                ? typed.UserMessage
                : $"{ex.GetType().Name}: {ex.Message}";
            _logger.LogError(
                ex, "Очистка старых копий задания «{JobName}» на {Storage} не выполнена; созданная копия при этом остаётся действительной",
                context.Job.Name, destination.Title);
            return new RetentionResult
            {
                Kept = 0,
                Warnings = [$"Очистка старых копий не выполнена: {reason}"]
            };
        }
    }

    private static IReadOnlyList<string> BuildWarnings(RunContext context)
    {
        //  With several storages each retention warning names the storage
        //  it belongs to; with one storage the text is unchanged.
        var warnings = new List<string>();
        // With one storage this list is always empty, because an undelivered single storage fails
        // the run before warnings are built.
        foreach (var d in context.Destinations.Where(d => d.Delivery is null))
            warnings.Add($"Хранилище «{d.Title}»: копия не сохранена — {DescribeFailure(d.Failure)}");
        if (context.ShadowWarning is { } shadow)
            warnings.Add(shadow);

        foreach (var issue in context.ScanIssues.DistinctBy(i => $"{i.Path}|{i.Kind}"))
            warnings.Add($"{context.DisplayPath(issue.Path)}: {issue.Details}");

        //  Paths read from a shadow copy are shown as the original folders.
        warnings.AddRange(context.SkippedFiles.Select(context.DisplayPath));

        foreach (var destination in context.Destinations)
        {
            foreach (var retention in destination.Retention?.Warnings ?? Array.Empty<string>())
                warnings.Add(context.SeveralStorages ? $"Хранилище «{destination.Title}»: {retention}" : retention);
        }
        return warnings;
    }

    /// <summary>
    /// The password is fetched for the copy only: it is passed to the
    /// archive writer and the verification as their own argument. A
    /// missing or unreadable secret stops the run here, before the archive
    /// is created, so a copy never goes out unencrypted.
    /// </summary>
    private async Task<string> ReadArchivePasswordAsync(BackupJob job, string? secretId, CancellationToken cancellationToken)
    {
        // An empty secret counts as missing, and so does a missing secret store. Either way the
        // run stops before any archive is written.
        SecretIds.EnsureNotInternal(secretId, $"Пароль архива задания «{job.Name}»");
        if (_secrets is not null)
        {
            var secret = await _secrets.GetAsync(secretId!, cancellationToken);
            if (!string.IsNullOrEmpty(secret))
                return secret;
        }

        throw new BackupManagerException(ErrorCategory.Configuration,
            "Пароль архива не сохранён: укажите его в задании. Копия не создана, старые копии сохранены.",
            $"Задание «{job.Name}»: секрет пароля архива «{secretId}» отсутствует.");
    }

    /// <summary>
    /// Runs before the scan, so the folders are read from a snapshot of
    /// their volumes. Whatever cannot be snapshotted is reported here,
    /// according to the job's shadow copy mode.
    /// </summary>
    private async Task<IShadowCopySet?> PrepareShadowCopyAsync(RunContext context, CancellationToken cancellationToken)
    {
        var job = context.Job;
        // A job with no folder sources, such as a database-only job, never asks for a snapshot.
        if (job.ShadowCopy == ShadowCopyMode.Off || job.Sources.Count == 0)
            return null;

        IShadowCopySet set;
        try
        {
            if (_shadowCopies is null)
                throw new ShadowCopyException("в этой службе теневые копии недоступны");

            set = await _shadowCopies.CreateAsync(job.Sources.Select(s => s.Path).ToList(), cancellationToken);
        }
        catch (ShadowCopyException ex) when (job.ShadowCopy == ShadowCopyMode.IfPossible)
        {
            context.ShadowWarning = $"Теневая копия не создана, файлы прочитаны с диска как есть (занятые программами могли не попасть в копию): {ex.Message}";
            _logger.LogWarning("Задание «{JobName}»: {Warning}", job.Name, context.ShadowWarning);
            return null;
        }
        catch (ShadowCopyException ex)
        {
            throw new BackupManagerException(ErrorCategory.StorageFull,
                $"Теневая копия не создана, а задание делает копии только со снимком: {ex.Message}. Копия не создана, старые копии сохранены.",
                $"Задание «{job.Name}»: режим теневой копии {job.ShadowCopy}, источники {string.Join("; ", job.Sources.Select(source => source.Path))}.",
                ex);
        }

        if (set.Unsupported.Count > 0)
        {
            var missed = string.Join("; ", set.Unsupported.Select(skip => $"«{skip.Path}» — {skip.Reason}"));
            if (job.ShadowCopy == ShadowCopyMode.Required)
            {
                // The set is not yet stored in the context, so it has to be disposed here, or the
                // snapshot would outlive the failed run.
                await set.DisposeAsync();
                throw new BackupManagerException(ErrorCategory.StorageFull,
                    $"Задание делает копии только со снимком, а у части источников снимка быть не может: {missed}. Копия не создана, старые копии сохранены. " +
                    "Уберите такие источники или выберите «теневая копия, если получится».",
                    $"Задание «{job.Name}»: источники без снимка — {missed}.");
            }
            context.ShadowWarning = $"Без теневой копии прочитаны (занятые файлы в них могли не попасть в копию): {missed}";
            _logger.LogWarning("Задание «{JobName}»: {Warning}", job.Name, context.ShadowWarning);
        }

        context.Shadow = set;
        // Only the job's own folders are redirected into the snapshot. Dump folders added by the
        // database and 1C steps keep their real paths.
        context.ScanSources = context.ScanSources.Select(source =>
                job.Sources.Contains(source) && set.Map(source.Path) is { } snapshotPath
                    ? source with { Path = snapshotPath }
                    : source)
            .ToList();
        context.ScanFilters = job.Filters with
        {
            ExcludeDirectoryPaths = job.Filters.ExcludeDirectoryPaths
                .SelectMany<string, string>(path => set.Map(path) is { } snapshotPath ? [path, snapshotPath] : [path])
                .ToList()
        };
        _logger.LogInformation(
            "Задание «{JobName}»: папки читаются из теневой копии томов {Volumes}",
            job.Name, string.Join(", ", set.Volumes));
        return set;
    }

    /// <summary>
    /// A selected folder that is gone at backup time must fail the copy with
    /// the folder named, not produce a receipt of an extra-small archive
    /// and empty metadata — the tree scanner skips a missing root with a
    /// per-root issue and would otherwise let the run count as a success.
    /// </summary>
    private static void EnsureSourcesPresent(RunContext context, ArchiveCreationResult creation)
    {
        // Missing roots are taken from the issues of both scan passes and are shown under their
        // original paths, not their snapshot paths.
        var missingRoots = context.ScanIssues
            .Where(issue => issue.Kind == ScanIssueKind.SourceMissing)
            .Select(issue => context.DisplayPath(issue.Path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (missingRoots.Count > 0)
        {
            throw new BackupManagerException(
                ErrorCategory.StorageFull,
                "Источник не найден: " + string.Join(", ", missingRoots.Select(path => $"«{path}»"))
                + ". Копия не создана, старые копии сохранены. Проверьте, подключён ли диск и существует ли папка.",
                $"Задание «{context.Job.Name}»: отсутствуют источники {string.Join("; ", missingRoots)}; " +
                $"в архив попало файлов: {creation.FileCount}.");
        }

        // Only a full copy with no files fails. A change-only copy with zero files simply means
        // nothing changed since the base.
        if (creation.FileCount == 0 && context.PlanOrFull.Type == BackupType.Full)
        {
            throw new BackupManagerException(
                ErrorCategory.StorageFull,
                "В полную копию не попал ни один файл. Копия не создана, старые копии сохранены: проверьте источники и фильтры задания.",
                $"Задание «{context.Job.Name}»: источников {context.Job.Sources.Count}, " +
                $"файлов в архиве {creation.FileCount}.");
        }
    }

    private BackupRunResult BuildResult(RunContext context, BackupStatus status) => new()
    {
        RunId = context.Request.RunId,
        JobId = context.Job.Id,
        Status = status,
        StartedAtUtc = context.StartedAtUtc,
        CompletedAtUtc = _timeProvider.GetUtcNow(),
        ArchiveFileName = context.ArchiveFileName,
        AttemptsMade = context.AttemptsMade,
        FileCount = context.TotalFiles,
        TotalBytes = context.TotalBytes
    };

    private async Task SaveHistoryAsync(RunContext context, BackupStatus status, CancellationToken cancellationToken, BackupRunResult? result = null)
    {
        var record = new BackupRunRecord
        {
            RunId = context.Request.RunId,
            JobId = context.Job.Id,
            JobName = context.Job.Name,
            BackupId = result?.BackupId,
            StartedAtUtc = context.StartedAtUtc,
            CompletedAtUtc = status == BackupStatus.Running ? null : result?.CompletedAtUtc ?? _timeProvider.GetUtcNow(),
            ScheduledForUtc = context.Request.ScheduledForUtc,
            Status = status,
            LastPhase = context.Phase,
            BackupType = context.PlanOrFull.Type,
            FileCount = result?.FileCount ?? 0,
            TotalBytes = result?.TotalBytes ?? 0,
            ArchiveSizeBytes = result?.ArchiveSizeBytes ?? 0,
            ArchiveSha256 = result?.ArchiveSha256,
            ArchiveFileName = result?.ArchiveFileName ?? context.ArchiveFileName,
            RemotePath = result?.RemotePath,
            AttemptCount = context.AttemptsMade,
            ErrorCategory = result?.ErrorCategory,
            ErrorMessage = result?.ErrorMessage,
            Warnings = result?.Warnings ?? [],
            Storages = result?.Storages ?? []
        };

        try
        {
            await _history.SaveBackupRunAsync(record, cancellationToken);
        }
        catch (Exception ex)
        {
            //  History is bookkeeping; its absence is not a reason to fail
            //  a backup that already succeeded.
            _logger.LogError(ex, "Не удалось записать историю запуска {RunId} задания «{JobName}»",
                context.Request.RunId, context.Job.Name);
        }
    }

    /// <summary>
    /// SQL databases are dumped into a temporary folder that is archived in
    /// this same run as an archive root of its own.
    /// </summary>
    private async Task DumpDatabasesAsync(RunContext context, DatabaseSource database, CancellationToken cancellationToken)
    {
        context.SetPhase(BackupPhase.DumpingDatabases);
        // Dumps go beside the per-run folder, not inside it, and DeleteDatabaseDirectory removes
        // them separately.
        var directory = Path.Combine(ResolveTempDirectory(context.Job), $"{context.BackupId:N}-databases");
        context.DatabaseDirectory = directory;

        _logger.LogInformation(
            "Задание «{JobName}»: выгрузка баз с {Server} ({Databases})",
            context.Job.Name, database.Describe(), database.Databases.Count == 0 ? "все пользовательские" : string.Join(", ", database.Databases));

        context.Databases = await _databases.DumpAsync(database, directory,
            new SyncProgress<string>(current => context.Report(0, 0, 0, 0, currentFile: current)),
            cancellationToken);

        //  The dump folder is an archive root of its own; the scanner already
        //  knows how to walk a folder into its archive, so one more source is
        //  all the rest of the run needs to notice.
        context.ScanSources = context.Job.Sources.Append(new BackupSource
        {
            Path = directory, ArchiveRoot = "databases", Recursive = true
        }).ToList();
    }

    /// <summary>
    /// 1C bases are dumped into a temporary folder that is archived in this
    /// same run as an archive root of its own. The dump stops with the run.
    /// </summary>
    private async Task DumpOneCAsync(RunContext context, OneCSource oneC, CancellationToken cancellationToken)
    {
        context.SetPhase(BackupPhase.DumpingDatabases);
        var tempDirectory = ResolveTempDirectory(context.Job);
        var directory = Path.Combine(tempDirectory, $"{context.BackupId:N}-1c");
        context.OneCDirectory = directory;

        _logger.LogInformation("Задание «{JobName}»: выгрузка баз {Bases}", context.Job.Name, oneC.Describe());

        if (_oneC is null)
        {
            throw new BackupManagerException(ErrorCategory.Configuration,
                "Выгрузку баз 1С делает служба DralaRex Backupper на компьютере с базами.",
                $"Задание «{context.Job.Name}»: в движке нет выгрузки 1С.");
        }

        try
        {
            await _oneC.DumpAsync(oneC, directory,
                new SyncProgress<string>(current => context.Report(0, 0, 0, 0, currentFile: current)),
                cancellationToken);
        }
        catch (OneCBackupException ex)
        {
            // A dump error is reported as a database-processing failure with the job and platform
            // named. When no platform path is set, the text says the newest one is used.
            throw new BackupManagerException(ErrorCategory.DatabaseProcessing, ex.Message + " Копия не создана, старые копии сохранены.",
                $"Задание «{context.Job.Name}»: {oneC.Describe()}, платформа «{oneC.PlatformPath ?? "самая новая"}».", ex);
        }

        context.ScanSources = context.ScanSources.Append(new BackupSource
        {
            Path = directory, ArchiveRoot = "1c", Recursive = true
        }).ToList();
    }

    private void DeleteDatabaseDirectory(RunContext context)
    {
        // The 1C dump folder is removed together with the SQL dump folder.
        DeleteDirectory(context.OneCDirectory, "выгрузок 1С");

        var directory = context.DatabaseDirectory;
        if (directory is not null && Directory.Exists(directory))
        {
            try
            {
                Directory.Delete(directory, recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogError(
                    "Не удалось удалить временную папку выгруженных баз {Path}: {Message}. Удалите её вручную",
                    directory, ex.Message);
            }
        }
    }

    private void DeleteDirectory(string? directory, string what)
    {
        if (directory is null || !Directory.Exists(directory))
            return;

        try
        {
            Directory.Delete(directory, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogError(
                "Не удалось удалить временную папку {What} {Path}: {Message}. Удалите её вручную",
                what, directory, ex.Message);
        }
    }

    /// <summary>
    /// Removes local run artifacts: dump folders, the temporary archive,
    /// the final local archive when <paramref name="deleteFinalArchive"/>
    /// is set, and the per-run folder once it is empty.
    /// </summary>
    private void CleanupLocalArtifacts(RunContext context, bool deleteFinalArchive)
    {
        DeleteDatabaseDirectory(context);

        TryDelete(context.TempArchivePath);

        if (deleteFinalArchive)
            TryDelete(context.LocalArchivePath);

        //  Best effort: drop the per-run subdirectory once it is empty.
        var runDirectory = context.LocalRunDirectory;
        if (runDirectory is not null)
        {
            try
            {
                // The folder is removed only when empty; a non-recursive delete never takes files
                // that are still there.
                if (Directory.Exists(runDirectory) && !Directory.EnumerateFileSystemEntries(runDirectory).Any())
                    Directory.Delete(runDirectory);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning("Не удалось удалить папку запуска {Path}: {Message}", runDirectory, ex.Message);
            }
        }
    }

    private void TryDelete(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return;

        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("Не удалось удалить временный файл {Path}: {Message}", path, ex.Message);
        }
    }

    private static void JobValidatorGuard(BackupJob job)
    {
        //  The job is re-checked before anything is touched.
        JobValidator.EnsureValid(job);
    }

    // Reports on the calling thread, without a synchronization context.
    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    private sealed record DeliveryResult(string Sha256, string FinalRemotePath);

    /// <summary>
    /// One selected storage and the run's account of it: what is delivered
    /// there after which attempts, its retention result, and — when it
    /// fails — which reason, because the others must not hide it.
    /// </summary>
    private sealed class Destination(int index, StorageTarget storage)
    {
        public int Index { get; } = index;
        public StorageTarget Storage { get; } = storage;
        public string Title { get; } = storage.Describe();

        public DeliveryResult? Delivery { get; set; }
        public Exception? Failure { get; set; }
        public int AttemptsMade { get; set; }

        /// Own leftover of this run on this storage, for the cleanup after a failure.
        public string? UploadingPath { get; set; }
        public RetentionResult? Retention { get; set; }
    }

    private sealed class RunContext
    {
        private readonly IProgress<BackupProgress>? _progress;
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        private FilterRules? _scanFilters;

        /// <summary>
        /// One usage, capacity and storage-id reading per destination this
        /// run delivered to, keyed by host:port of that storage.
        /// </summary>
        public Dictionary<string, (long OursBytes, StorageCapacity? Capacity, string? StorageId)> Measurements { get; } = new(StringComparer.OrdinalIgnoreCase);

        public RunContext(BackupJob job, BackupRunRequest request, DateTimeOffset startedAtUtc, IProgress<BackupProgress>? progress)
        {
            Job = job;
            Request = request;
            StartedAtUtc = startedAtUtc;
            _progress = progress;
            //  Strict order, always at least one: retention, the chain check
            //  and the whole transfer loop rely on a non-empty list.
            Destinations = job.AllStorages.Select((storage, index) => new Destination(index, storage)).ToList();
            ScanSources = job.Sources;
        }

        public BackupJob Job { get; }
        public Guid BackupId { get; } = Guid.NewGuid();
        public string? ItemName { get; init; }
        public IProgress<BackupProgress>? Progress => _progress;
        public string? DatabaseDirectory { get; set; }
        public string? ArchivePassword { get; set; }
        public string? OneCDirectory { get; set; }
        /// <summary>
        /// Starting at 1 means a run that fails before delivery still reports one attempt.
        /// </summary>
        public int AttemptsMade { get; set; } = 1;

        public List<ScanIssue> ScanIssues { get; } = new();

        public List<string> SkippedFiles { get; } = new();

        public List<ChainFileEntry> ArchivedFiles { get; } = new();

        /// <summary>
        /// Every storage the job delivers to, in the job's order.
        /// </summary>
        public IReadOnlyList<Destination> Destinations { get; }
        public bool SeveralStorages => Destinations.Count > 1;
        /// <summary>
        /// Set while a destination is being processed; progress reports its
        /// position in the run. Cleared once all deliveries have finished.
        /// </summary>
        public Destination? CurrentDestination { get; set; }
        public BackupRunRequest Request { get; }
        public DateTimeOffset StartedAtUtc { get; }
        public BackupPhase Phase { get; private set; }

        public BackupChainPlan? Plan { get; set; }

        /// <summary>
        /// Composition of the chain as the local snapshot remembered it;
        /// a change-only copy compares the scanned files against it.
        /// </summary>
        public IReadOnlyDictionary<string, ChainFileEntry>? ChainFiles { get; set; }

        /// <summary>
        /// Switched on for the archive pass: the files the run actually
        /// archived define the composition recorded after the copy.
        /// </summary>
        public bool CollectArchivedFiles { get; set; }
        /// <summary>
        /// Before planning, every call builds a fresh full plan, so early failures are recorded as
        /// full copies.
        /// </summary>
        public BackupChainPlan PlanOrFull => Plan ?? BackupChainPlanner.Full(BackupId, "вид копии ещё не выбран");
        public string? ArchiveFileName { get; set; }
        public string? TempArchivePath { get; set; }
        public string? LocalArchivePath { get; set; }
        /// The per-run staging subdirectory, so a run that failed before
        /// the archive writer deleted its tmp leftover is still removed.
        public string? LocalRunDirectory { get; set; }
        public BackupMetadata? Metadata { get; set; }

        public long TotalFiles { get; set; }
        public long TotalBytes { get; set; }
        public IReadOnlyList<BackupSource> ScanSources { get; set; } = Array.Empty<BackupSource>();
        public FilterRules ScanFilters
        {
            // The job's own filters apply until a shadow copy replaces them with mapped ones.
            get => _scanFilters ?? Job.Filters;
            set => _scanFilters = value;
        }

        public IReadOnlyList<DatabaseDumpMetadata> Databases { get; set; } = Array.Empty<DatabaseDumpMetadata>();
        public IShadowCopySet? Shadow { get; set; }
        public string? ShadowWarning { get; set; }

        /// The shadow copy path is shown as the original folder's path in
        /// messages and reports.
        public string DisplayPath(string path) => Shadow?.ToOriginal(path) ?? path;

        public void SetPhase(BackupPhase phase)
        {
            Phase = phase;
            Report(0, 0, TotalFiles, TotalBytes);
        }

        public void Report(long filesProcessed, long bytesProcessed, long totalFiles, long totalBytes,
            string? currentFile = null, int? attempt = null)
        {
            if (_progress is null)
                return;

            var elapsed = _stopwatch.Elapsed.TotalSeconds;
            // Speed is averaged over the whole context lifetime, including scanning. For example,
            // 500 MB after 100 s gives 5 MB/s, and 1.5 GB still to go gives an ETA of 300 s. No
            // ETA is shown below 1 byte per second.
            var speed = elapsed > 0 ? bytesProcessed / elapsed : 0;
            var remainingBytes = totalBytes - bytesProcessed;

            _progress.Report(new BackupProgress
            {
                RunId = Request.RunId,
                JobId = Job.Id,
                Phase = Phase,
                CurrentFile = currentFile,
                FilesProcessed = filesProcessed,
                TotalFiles = totalFiles,
                BytesProcessed = bytesProcessed,
                TotalBytes = totalBytes,
                BytesPerSecond = speed,
                Eta = speed > 1 && remainingBytes > 0 ? TimeSpan.FromSeconds(remainingBytes / speed) : null,
                Attempt = attempt ?? AttemptsMade,
                Storage = CurrentDestination is { } destination
                    ? SeveralStorages ? $"{destination.Index + 1} из {Destinations.Count}: {destination.Title}" : destination.Title
                    : null
            });
        }
    }
}
