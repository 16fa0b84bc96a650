/*
 * Decides when each enabled, non-manual backup job runs, using a per-job persisted state that
 * holds a schedule watermark (ScheduleProcessedUpToUtc), the last scheduled slot, a pending retry
 * time and the last missed slot already reported. ProcessMissedRunsAsync and TickAsync both
 * compare the watermark with the current time through ScheduleCalculator, collapse any slots found
 * into one run of the latest slot, and save the watermark before starting that run. Every run goes
 * through StartAsync to the coordinator, and RememberOutcomeAsync then sets or clears the pending
 * retry from the result. RetryWhenStorageBackAsync and RequestRetry only put job ids into
 * _retryNow, and the next TickAsync consumes those flags. A clock moving backwards past the
 * tolerance resets the watermark instead of running anything.
 */
using System.Collections.Concurrent;
using BackupManager.Application.Backup;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Events;
using BackupManager.Core.Model;
using Microsoft.Extensions.Logging;

namespace BackupManager.Application.Scheduling;

/// <summary>
/// Решает, какое задание и когда запустить по расписанию. Время берётся из
/// <see cref="TimeProvider"/>, поэтому его можно проверить, перематывая время.
/// </summary>
public sealed class SchedulerEngine
{
    /// <summary>Через сколько досдавать неудавшуюся копию — если следующий запуск по расписанию наступит раньше, досдача не назначается.</summary>
    public static readonly TimeSpan RetryAfterFailure = TimeSpan.FromHours(1);

    /// <summary>Сдвиг часов назад меньше этого не считается откатом.</summary>
    private static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(5);

    private readonly IJobRepository _jobs;
    /// <summary>
    /// Per-job runtime state; every decision here reads it and writes it back through record `with`
    /// copies, so fields a method does not set keep their stored values.
    /// </summary>
    private readonly IJobStateStore _jobState;
    private readonly IHistoryStore _history;
    private readonly ISettingsRepository _settings;
    private readonly BackupCoordinator _coordinator;
    private readonly INotificationDispatcher _notifications;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<SchedulerEngine> _logger;

    /// <summary>
    /// Для каких заданий просили досдать копию сразу же, не дожидаясь назначенного часа.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, byte> _retryNow = new();

    public SchedulerEngine(
        IJobRepository jobs,
        IJobStateStore jobState,
        IHistoryStore history,
        ISettingsRepository settings,
        BackupCoordinator coordinator,
        INotificationDispatcher notifications,
        TimeProvider timeProvider,
        ILogger<SchedulerEngine> logger)
    {
        _jobs = jobs;
        _jobState = jobState;
        _history = history;
        _settings = settings;
        _coordinator = coordinator;
        _notifications = notifications;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <summary>
    /// Разбирает запуски, пропущенные, пока служба не работала: машина могла быть
    /// в спящем режиме или служба остановлена. Запуск зависит от того, включён ли
    /// он в задании, но происшедшее в любом случае показывается уведомлением — иначе
    /// пропуск остался бы неразличимым от успешной копии.
    /// </summary>
    public async Task ProcessMissedRunsAsync(DateTimeOffset serviceStartedAtUtc, CancellationToken cancellationToken)
    {
        // Settings are read once, so the pause flag stays fixed for the whole pass over the jobs.
        var settings = await _settings.GetAsync(cancellationToken);
        var jobs = await _jobs.GetAllAsync(cancellationToken);
        var now = _timeProvider.GetUtcNow();

        foreach (var job in jobs.Where(j => j.Enabled && j.Schedule.Kind != ScheduleKind.Manual))
        {
            cancellationToken.ThrowIfCancellationRequested();

            var state = await _jobState.GetAsync(job.Id, cancellationToken);

            // A job with no state or no watermark yet only gets the watermark set to now, so slots
            // before its first sighting are never reported as missed.
            if (state?.ScheduleProcessedUpToUtc is not { } processedUpTo)
            {
                await SaveProcessedUpToAsync(job.Id, state, now, cancellationToken);
                continue;
            }

            // After a clock reset the watermark is already moved to now and the job is skipped for
            // this pass.
            if (await ResetIfClockWentBackAsync(job, state, now, cancellationToken))
            {
                continue;
            }

            var timeZone = ScheduleCalculator.ResolveTimeZone(job.Schedule);
            // For example, a daily 02:00 job whose watermark is Monday 23:00 and whose now is
            // Thursday 09:00 may get Tuesday, Wednesday and Thursday 02:00 here; only the last
            // one, Thursday 02:00, is used below.
            var missed = ScheduleCalculator.GetRunsBetween(job.Schedule, processedUpTo, now, timeZone);

            if (missed.Count == 0)
            {
                continue;
            }

            // RunMissed together with the pause flag decides whether the job actually starts; the
            // notification below is sent either way.
            var lastMissed = missed[^1];
            // Пауза имеет приоритет над пропущенным запуском, каким бы оно ни было включено.
            var startNow = job.Schedule.RunMissed && !settings.Scheduler.Paused;

            _logger.LogWarning(
                "Задание «{JobName}»: пропущено запусков {Count}, последний был запланирован на {Scheduled}. Автоматический запуск: {WillRun}",
                job.Name, missed.Count, lastMissed, startNow ? "включён" : "отключён");

            // Уведомление приходит одно: о самом последнем пропуске. Перечислять все пропущенные запуски
            // в одном уведомлении бессмысленно — действие от них не зависит.
            if (state?.LastMissedNotifiedForUtc != lastMissed)
            {
                // Skipped when the stored state already records a notification for this same
                // scheduled time, so the same slot is not announced twice.
                await _notifications.PublishAsync(new BackupMissedEvent
                {
                    OccurredAtUtc = now,
                    JobId = job.Id,
                    JobName = job.Name,
                    ScheduledForUtc = lastMissed,
                    ServiceStartedAtUtc = serviceStartedAtUtc,
                    WillRunNow = startNow,
                    Reason = "Компьютер был выключен или служба не работала в запланированное время.",
                }, cancellationToken);
            }

            // The watermark and the reported slot are saved before the run starts, so a crash
            // during the copy does not make the same missed slot come back on the next start.
            await _jobState.SaveAsync((state ?? new JobRuntimeState { JobId = job.Id }) with
            {
                JobId = job.Id,
                ScheduleProcessedUpToUtc = now,
                LastMissedNotifiedForUtc = lastMissed,
            }, cancellationToken);

            if (startNow)
            {
                // Earlier missed slots are never run; only the latest one is started, marked as a
                // missed run.
                var result = await StartAsync(job, scheduledFor: lastMissed, isMissedRun: true, cancellationToken);
                // A null result, from an exception inside StartAsync, makes RememberOutcomeAsync
                // return without touching the pending retry.
                await RememberOutcomeAsync(job, result, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Просит досдать неудавшуюся копию при следующем проходе планировщика,
    /// не дожидаясь назначенного часа.
    /// </summary>
    public void RequestRetry(Guid jobId) => _retryNow[jobId] = 0;

    /// <summary>
    /// Назначает на текущий момент досдачу плановой копии, которую прервала
    /// остановка службы или компьютера.
    /// </summary>
    public async Task RetryInterruptedAsync(Guid jobId, CancellationToken cancellationToken)
    {
        // With no stored state a fresh record for this job is used.
        var state = await _jobState.GetAsync(jobId, cancellationToken) ?? new JobRuntimeState { JobId = jobId };
        var now = _timeProvider.GetUtcNow();

        // Setting the retry time to now makes it due at once: the next TickAsync pass with no
        // scheduled slot due sees retryAt <= now and starts the retry.
        await _jobState.SaveAsync(state with { JobId = jobId, RetryAfterFailureUtc = now }, cancellationToken);

        _logger.LogWarning("Задание {JobId}: плановую копию прервала остановка службы или компьютера, досдача назначена на {RetryAt:t}", jobId, now.ToLocalTime());
    }

    /// <summary>
    /// Просит досдать неудавшиеся копии тем заданиям, чьё хранилище снова доступно,
    /// не дожидаясь часа, назначенного неудачей. Возвращает число таких заданий.
    /// </summary>
    public async Task<int> RetryWhenStorageBackAsync(Func<BackupJob, CancellationToken, Task<bool>> storageIsBack, CancellationToken cancellationToken)
    {
        // While paused no retries are requested and 0 is returned.
        if ((await _settings.GetAsync(cancellationToken)).Scheduler.Paused)
        {
            return 0;
        }

        var jobs = await _jobs.GetAllAsync(cancellationToken);
        var now = _timeProvider.GetUtcNow();
        var requested = 0;

        foreach (var job in jobs.Where(j => j.Enabled && j.Schedule.Kind != ScheduleKind.Manual))
        {
            cancellationToken.ThrowIfCancellationRequested();

            var state = await _jobState.GetAsync(job.Id, cancellationToken);

            // Only retries still waiting for a future hour qualify; a retry already due is started
            // by TickAsync anyway.
            if (state?.RetryAfterFailureUtc is not { } retryAt || retryAt <= now)
            {
                continue;
            }

            var lastRun = await _history.GetLastRunAsync(job.Id, cancellationToken);

            // Only a last run that failed with a network, authentication, cancellation or license
            // error qualifies; other failures wait for the retry hour.
            if (lastRun is not { Status: BackupStatus.Failed, ErrorCategory: ErrorCategory.Network or ErrorCategory.Authentication or ErrorCategory.Cancelled or ErrorCategory.LicenseRequired })
            {
                continue;
            }

            // The storage probe is called last, after the cheaper checks, and at most once per job
            // per call.
            if (!await storageIsBack(job, cancellationToken))
            {
                continue;
            }

            _logger.LogInformation("Задание «{JobName}»: хранилище снова отвечает — копия досдаётся сейчас, не дожидаясь {RetryAt:t}", job.Name, retryAt.ToLocalTime());
            // This only sets the flag; the run itself starts in a later TickAsync pass, and only
            // in a pass where no scheduled slot is due for that job.
            RequestRetry(job.Id);
            requested++;
        }

        return requested;
    }

    /// <summary>
    /// Один проход планировщика: все задания, чьё время наступило с прошлого запуска.
    /// </summary>
    public async Task<int> TickAsync(CancellationToken cancellationToken)
    {
        var settings = await _settings.GetAsync(cancellationToken);
        var now = _timeProvider.GetUtcNow();

        // While paused the method returns before reading jobs, so pending _retryNow flags are not
        // consumed and stay for a later pass.
        if (settings.Scheduler.Paused)
        {
            _logger.LogDebug("Планировщик приостановлен, новые запуски не начинаются");
            return 0;
        }

        var jobs = await _jobs.GetAllAsync(cancellationToken);
        var started = 0;

        foreach (var job in jobs.Where(j => j.Enabled && j.Schedule.Kind != ScheduleKind.Manual))
        {
            cancellationToken.ThrowIfCancellationRequested();

            var state = await _jobState.GetAsync(job.Id, cancellationToken);
            var timeZone = ScheduleCalculator.ResolveTimeZone(job.Schedule);

            // The clock check comes first; after a reset the job is skipped for this pass.
            if (await ResetIfClockWentBackAsync(job, state, now, cancellationToken))
            {
                continue;
            }

            // A missing watermark counts from now, so a newly seen job gets no runs for slots
            // before it was first seen.
            var processedUpTo = state?.ScheduleProcessedUpToUtc ?? now;

            // The watermark is not advanced while nothing is due, so this interval keeps growing
            // from the stored watermark until a slot falls into it.
            var due = ScheduleCalculator.GetRunsBetween(job.Schedule, processedUpTo, now, timeZone);

            if (due.Count == 0)
            {
                // Задание, которое видится впервые, получает точку отсчёта расписания.
                if (state is not { ScheduleProcessedUpToUtc: not null })
                {
                    // Written only for a job seen for the first time; for a known job the older
                    // watermark is deliberately kept.
                    await SaveProcessedUpToAsync(job.Id, state, now, cancellationToken);
                }

                // Досдача неудавшейся копии: либо её попросили сразу (хранилище снова
                // доступно), либо наступил назначенный неудачей час.
                var requestedNow = _retryNow.TryRemove(job.Id, out _);

                // The flag was removed above even if no retry is pending, so a request for a job
                // without RetryAfterFailureUtc is simply dropped.
                if (state?.RetryAfterFailureUtc is { } retryAt && (requestedNow || retryAt <= now))
                {
                    _logger.LogInformation("Задание «{JobName}»: досдача копии после неудачного запуска{Reason}",
                        job.Name, requestedNow ? " — хранилище снова доступно" : string.Empty);

                    // The retry reuses the last scheduled slot as its scheduled time, or now if
                    // none was ever recorded.
                    var retry = await StartAsync(job, scheduledFor: state.LastScheduledRunUtc ?? now, isMissedRun: false, cancellationToken);
                    await RememberOutcomeAsync(job, retry, cancellationToken);

                    // Only retries the coordinator actually started are counted; refusals and
                    // exceptions are not.
                    if (retry?.Started == true)
                    {
                        started++;
                    }
                }

                continue;
            }

            // With several due slots (for example, after a long tick delay) only the latest
            // becomes a run.
            var dueAt = due[^1];

            // Отметка об обработанном расписании сохраняется до самого запуска, чтобы
            // сбой во время копии не обернулся повторным запуском того же срока.
            await _jobState.SaveAsync((state ?? new JobRuntimeState { JobId = job.Id }) with
            {
                JobId = job.Id,
                ScheduleProcessedUpToUtc = now,
                LastScheduledRunUtc = dueAt,
            }, cancellationToken);

            var result = await StartAsync(job, scheduledFor: dueAt, isMissedRun: false, cancellationToken);
            // Records the outcome right after the run so a failure schedules a retry and a success
            // clears any pending one.
            await RememberOutcomeAsync(job, result, cancellationToken);

            if (result?.Started == true)
            {
                started++;
            }
        }

        // The count of runs started in this pass, retries included.
        return started;
    }

    /// <summary>
    /// Назначает досдачу после неудавшейся копии или отказа из-за лицензии и снимает
    /// её после удачного запуска. Если следующий запуск по расписанию ближе
    /// <see cref="RetryAfterFailure"/>, досдача не назначается.
    /// </summary>
    private async Task RememberOutcomeAsync(BackupJob job, BackupStartResult? result, CancellationToken cancellationToken)
    {
        // A refusal because of the license is treated as a failure; any other refusal returns
        // below and leaves the pending retry unchanged.
        var licenseRefused = result is { Started: false, Refusal: BackupStartRefusal.LicenseRequired };
        bool failed;

        // A started run counts as failed only with status Failed; any other status clears a
        // pending retry below.
        if (result is { Started: true, Result: { } runResult })
        {
            failed = runResult.Status == BackupStatus.Failed;
        }
        else if (licenseRefused)
        {
            failed = true;
        }
        else
        {
            return;
        }

        // The state is read again here rather than passed in, and a missing record becomes a fresh
        // one.
        var state = await _jobState.GetAsync(job.Id, cancellationToken) ?? new JobRuntimeState { JobId = job.Id };
        var now = _timeProvider.GetUtcNow();
        DateTimeOffset? retryAt = null;

        if (failed)
        {
            var zone = ScheduleCalculator.ResolveTimeZone(job.Schedule);
            var nextRun = ScheduleCalculator.GetNextRun(job.Schedule, now, zone);

            // For example, a failure at 10:00 with the next slot at 10:30 is 30 minutes away,
            // under one hour, so retryAt stays null and the slot serves as the retry; with the
            // next slot tomorrow, or none at all, retryAt becomes 11:00.
            if (nextRun is not { } scheduledRun || scheduledRun - now > RetryAfterFailure)
            {
                retryAt = now + RetryAfterFailure;

                if (licenseRefused)
                {
                    _logger.LogWarning("Задание «{JobName}»: копия не сделана из-за лицензии, повтор в {RetryAt:t} или сразу, как только лицензия появится", job.Name, retryAt.Value.ToLocalTime());
                }
                else
                {
                    _logger.LogWarning("Задание «{JobName}»: копия не удалась, досдача в {RetryAt:t} или сразу, как только хранилище снова будет доступно", job.Name, retryAt.Value.ToLocalTime());
                }
            }
        }

        // The state is written only when the value changes; a successful run writes null and so
        // clears a pending retry.
        if (state.RetryAfterFailureUtc != retryAt)
        {
            await _jobState.SaveAsync(state with { JobId = job.Id, RetryAfterFailureUtc = retryAt }, cancellationToken);
        }
    }

    /// <summary>
    /// Если часы компьютера ушли назад относительно обработанного расписания, начинает
    /// отсчёт расписания заново и сообщает об этом. Возвращает true, если так и случилось.
    /// </summary>
    private async Task<bool> ResetIfClockWentBackAsync(BackupJob job, JobRuntimeState? state, DateTimeOffset now, CancellationToken cancellationToken)
    {
        // With a watermark at 10:04 and now at 10:00 the gap is four minutes and nothing happens;
        // at 10:06 the gap exceeds five minutes and the schedule is reset. No watermark means no
        // check.
        if (state?.ScheduleProcessedUpToUtc is not { } processedUpTo || processedUpTo - now <= ClockTolerance)
        {
            return false;
        }

        _logger.LogError(
            "Задание «{JobName}»: расписание обработано до {ProcessedUpTo}, а на часах {Now} — часы компьютера ушли назад. Отсчёт расписания начат заново",
            job.Name, processedUpTo, now);

        // Moving the watermark back to now means the slots between now and the old watermark
        // become due again as the clock moves forward.
        await _jobState.SaveAsync(state with { ScheduleProcessedUpToUtc = now }, cancellationToken);

        // One error notification per job per reset, so a single clock jump gives as many
        // notifications as there are jobs with a watermark.
        await _notifications.PublishAsync(new ServiceErrorEvent
        {
            OccurredAtUtc = now,
            JobId = job.Id,
            JobName = job.Name,
            Component = "Планировщик",
            Reason = $"Часы компьютера ушли назад: расписание было обработано до {processedUpTo.ToLocalTime():dd.MM.yyyy HH:mm}, " +
                     $"а сейчас на часах {now.ToLocalTime():dd.MM.yyyy HH:mm}. Проверьте дату и время на компьютере " +
                     "(часто это севшая батарейка BIOS). Отсчёт расписания начат заново.",
        }, cancellationToken);

        return true;
    }

    /// <summary>
    /// Ближайший запуск задания по расписанию или null, если задание выключено.
    /// </summary>
    public DateTimeOffset? GetNextRun(BackupJob job)
    {
        // Only the Enabled flag is checked here; what a manual schedule yields is left to
        // ScheduleCalculator.
        if (!job.Enabled)
        {
            return null;
        }

        var zone = ScheduleCalculator.ResolveTimeZone(job.Schedule);
        return ScheduleCalculator.GetNextRun(job.Schedule, _timeProvider.GetUtcNow(), zone);
    }

    private async Task<BackupStartResult?> StartAsync(BackupJob job, DateTimeOffset scheduledFor, bool isMissedRun, CancellationToken cancellationToken)
    {
        try
        {
            // Scheduled runs report no progress.
            var result = await _coordinator.RunAsync(job, new BackupRunRequest
            {
                ScheduledForUtc = scheduledFor,
                IsMissedRun = isMissedRun,
            }, progress: null, cancellationToken: cancellationToken);

            // A refusal is only logged; the result is still returned so RememberOutcomeAsync can
            // spot a license refusal.
            if (!result.Started)
            {
                _logger.LogInformation("Запуск задания «{JobName}» по расписанию не состоялся: {Refusal}", job.Name, result.Refusal);
            }

            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller's loop stops instead of reporting it as a
            // scheduler error.
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception is logged and published with the user-facing message of a
            // BackupManagerException, or the raw exception message otherwise, and null is
            // returned, so no retry is scheduled for it.
            _logger.LogError(ex, "Ошибка планировщика при запуске задания «{JobName}»", job.Name);

            await _notifications.PublishAsync(new ServiceErrorEvent
            {
                OccurredAtUtc = _timeProvider.GetUtcNow(),
                JobId = job.Id,
                JobName = job.Name,
                Component = "Планировщик",
                Reason = ex is Core.Errors.BackupManagerException bme ? bme.UserMessage : ex.Message,
            }, cancellationToken);

            return null;
        }
    }

    /// <summary>
    /// Sets only the watermark; the other state fields keep their stored values.
    /// </summary>
    private async Task SaveProcessedUpToAsync(Guid jobId, JobRuntimeState? state, DateTimeOffset now, CancellationToken cancellationToken)
    {
        await _jobState.SaveAsync((state ?? new JobRuntimeState { JobId = jobId }) with
        {
            JobId = jobId,
            ScheduleProcessedUpToUtc = now,
        }, cancellationToken);
    }
}
