/*
 * Runs the service's background work as a hosted service in a fixed order. Startup initializes the
 * history database and records the start with the update service. It then runs crash recovery
 * while holding every job lock, and only after that lets the base class start ExecuteAsync.
 * ExecuteAsync retries interrupted scheduled jobs and missed runs, then runs the scheduler,
 * watchdog and maintenance loops concurrently. Each loop rereads settings on every pass and sleeps
 * for the interval its pass returns. Stopping cancels running operations before the loops are
 * stopped.
 */
using BackupManager.Application.Jobs;
using BackupManager.Application.Maintenance;
using BackupManager.Application.Recovery;
using BackupManager.Application.Reporting;
using BackupManager.Application.Scheduling;
using BackupManager.Application.Updates;
using BackupManager.Application.Watchdog;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Model;
using BackupManager.Infrastructure.Persistence;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BackupManager.Service;

/// <summary>
/// Фоновая работа службы в порядке, которого требует код: база истории → отметка запуска обновления →
/// восстановление после сбоя (все слоты заданий заняты) → досдача прерванных плановых копий → пропущенные
/// запуски → циклы планировщика, контроля копий, журналов, отчётов и проверки обновлений.
/// </summary>
public sealed class ServiceWorker(
    SqliteDatabase database,
    UpdateService updates,
    CrashRecoveryService recovery,
    JobLockManager locks,
    IJobRepository jobs,
    ISettingsRepository settings,
    SchedulerEngine scheduler,
    BackupWatchdog watchdog,
    LogMaintenanceService logs,
    IStorageProviderFactory storages,
    ReportUploader reports,
    HubJobSync hubJobs,
    OperationRegistry operations,
    TimeProvider timeProvider,
    ILogger<ServiceWorker> logger) : BackgroundService
{
    /// <summary>Как часто чистятся журналы, досылаются отчёты и сверяются задания центра.</summary>
    public static readonly TimeSpan MaintenanceInterval = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Assigned in StartAsync before base.StartAsync launches ExecuteAsync, so the value is in
    /// place when ExecuteAsync reads it.
    /// </summary>
    private CrashRecoveryResult? _recovered;
    /// <summary>
    /// Captured when the worker is constructed; missed runs are judged against this moment.
    /// </summary>
    private readonly DateTimeOffset _startedAtUtc = timeProvider.GetUtcNow();

    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        logger.LogInformation("Служба запускается");
        await database.EnsureInitializedAsync(cancellationToken);
        updates.RecordStartup();

        // Восстановление идёт до планировщика и до канала: ни один новый запуск не должен попасть в «прерванные».
        using (await locks.AcquireAllAsync(cancellationToken))
            _recovered = await recovery.RunAsync(await jobs.GetAllAsync(cancellationToken), cancellationToken);

        // base.StartAsync starts ExecuteAsync, so the loops only begin after recovery has finished
        // and all job locks are released.
        await base.StartAsync(cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // A null result or an empty list skips this step; interrupted jobs are retried one at
            // a time, before any loop starts.
            foreach (var jobId in _recovered?.InterruptedScheduledJobs ?? [])
                await scheduler.RetryInterruptedAsync(jobId, stoppingToken);
            await scheduler.ProcessMissedRunsAsync(_startedAtUtc, stoppingToken);

            // The three loops run concurrently, and each catches its own failures, so one failing
            // pass does not stop the others; WhenAll finishes only once all three have returned
            // after cancellation.
            await Task.WhenAll(
                LoopAsync("планировщик", async (s, ct) => { await scheduler.TickAsync(ct); return s.Scheduler.TickInterval; }, stoppingToken),
                LoopAsync("контроль копий", async (s, ct) =>
                {
                    // When the watchdog is disabled, the interval is still returned, so the loop
                    // keeps polling and turning the setting back on takes effect on the next pass.
                    if (s.Notifications.WatchdogEnabled)
                        await watchdog.CheckAsync(await jobs.GetAllAsync(ct), s, ct);
                    return s.Scheduler.WatchdogInterval;
                }, stoppingToken),
                LoopAsync("обслуживание", MaintainAsync, stoppingToken));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Log retention and storage-return retries run on every pass. Report upload and hub job sync
    /// run only while reporting is enabled, and the update check runs only when it is due. The next
    /// pass always follows the fixed five-minute interval, whatever the settings say.
    /// </summary>
    private async Task<TimeSpan> MaintainAsync(AppSettings current, CancellationToken cancellationToken)
    {
        logs.ApplyRetention(current.Logging);
        await scheduler.RetryWhenStorageBackAsync(StorageIsBackAsync, cancellationToken);
        if (current.Reporting.Enabled)
        {
            await reports.UploadPendingAsync(current, cancellationToken);
            await hubJobs.SyncAsync(cancellationToken);
        }

        if (updates.IsCheckDue)
            await updates.CheckAsync(cancellationToken);
        return MaintenanceInterval;
    }

    /// <summary>Хранилище снова доступно, если проверка подключения к нему проходит.</summary>
    private async Task<bool> StorageIsBackAsync(BackupJob job, CancellationToken cancellationToken)
    {
        try
        {
            // The provider is disposed as soon as the connection test returns.
            await using var provider = await storages.CreateAsync(job.Storage, cancellationToken);
            return (await provider.TestConnectionAsync(job.Storage.RemoteRootPath, cancellationToken)).Success;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation counts as storage still unavailable;
            // cancellation propagates so shutdown is not masked.
            return false;
        }
    }

    /// <summary>
    /// A pass that throws, including when settings cannot be read, falls back to a one-minute
    /// delay. A zero or negative interval is raised to one second, so a TickInterval of zero gives
    /// one pass per second. Cancellation during the delay ends the loop with
    /// OperationCanceledException, and ExecuteAsync catches it.
    /// </summary>
    private async Task LoopAsync(string name, Func<AppSettings, CancellationToken, Task<TimeSpan>> pass,
        CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var delay = TimeSpan.FromMinutes(1);
            try
            {
                delay = await pass(await settings.GetAsync(stoppingToken), stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Сбой фоновой работы «{Loop}»", name);
            }

            await Task.Delay(delay > TimeSpan.Zero ? delay : TimeSpan.FromSeconds(1), timeProvider, stoppingToken);
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Идущие операции отменяются: движки сами запишут «отменено» и уберут за собой.
        await operations.CancelAllAsync();
        // base.StopAsync signals the stopping token and waits for ExecuteAsync, which happens only
        // after running operations have been asked to cancel.
        await base.StopAsync(cancellationToken);
        logger.LogInformation("Служба остановлена");
    }
}
