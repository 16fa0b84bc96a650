using BackupManager.Application.Jobs;
using BackupManager.Application.Scheduling;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Events;
using BackupManager.Core.Model;
using Microsoft.Extensions.Logging;

namespace BackupManager.Application.Watchdog;

/// <summary>
/// Смотрит за тем, живут ли регулярные копии.
/// </summary>
/// <remarks>
/// <para>
/// Оценка строится по истории запусков: есть ли свежая успешная копия, не завершился ли последний запуск ошибкой и не затянулся ли идущий прогон.
/// </para>
/// <para>
/// Оценку даёт <see cref="EvaluateAsync"/>. <see cref="CheckAsync"/> отличается тем, что
/// дополнительно публикует уведомления: о проблеме и о восстановлении.
/// </para>
/// </remarks>
public sealed class BackupWatchdog
{
    private readonly IHistoryStore _history;
    private readonly IAlertStateStore _alertState;
    private readonly INotificationDispatcher _notifications;
    private readonly JobLockManager _jobLocks;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<BackupWatchdog> _logger;

    /// <summary>Создаёт контроль выполнения заданий.</summary>
    public BackupWatchdog(
        IHistoryStore history,
        IAlertStateStore alertState,
        INotificationDispatcher notifications,
        JobLockManager jobLocks,
        TimeProvider timeProvider,
        ILogger<BackupWatchdog> logger)
    {
        _history = history;
        _alertState = alertState;
        _notifications = notifications;
        _jobLocks = jobLocks;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <summary>
    /// Стабильный ключ для <see cref="AlertRecord"/>.
    /// </summary>
    public static string AlertKey(Guid jobId) => $"{jobId}:watchdog";

    /// <summary>
    /// Проверяет все задания и, где состояние изменилось, публикует уведомление.
    /// </summary>
    /// <returns>
    /// Текущее состояние каждого задания.
    /// </returns>
    public async Task<IReadOnlyList<JobHealthReport>> CheckAsync(
        IReadOnlyList<BackupJob> jobs,
        AppSettings settings,
        CancellationToken cancellationToken)
    {
        var reports = new List<JobHealthReport>(jobs.Count);

        foreach (var job in jobs)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var report = await EvaluateAsync(job, settings, cancellationToken);
            reports.Add(report);

            // Evaluation always happens and the report is always returned, even when notifications
            // are off for this job or globally; only publishing is skipped.
            if (!IsWatchdogEnabled(job, settings))
            {
                continue;
            }

            if (report.IsProblem)
            {
                await PublishProblemAsync(job, report, cancellationToken);
            }
            else if (report.State == JobHealthState.Ok)
            {
                await PublishRecoveryIfNeededAsync(job, report, cancellationToken);
            }
        }

        return reports;
    }

    /// <summary>
    /// Оценивает состояние задания по истории его запусков и расписанию.
    /// </summary>
    /// <remarks>
    /// Время всегда <b>UTC</b>: последние копии приходят из истории, а ожидание — из расписания, пересчитанного в его часовом поясе.
    /// </remarks>
    public async Task<JobHealthReport> EvaluateAsync(BackupJob job, AppSettings settings, CancellationToken cancellationToken)
    {
        var now = _timeProvider.GetUtcNow();
        var timeZone = ScheduleCalculator.ResolveTimeZone(job.Schedule);
        var interval = ScheduleCalculator.GetExpectedInterval(job.Schedule);
        var nextRun = ScheduleCalculator.GetNextRun(job.Schedule, now, timeZone);

        if (!job.Enabled)
        {
            return new JobHealthReport
            {
                JobId = job.Id,
                JobName = job.Name,
                State = JobHealthState.Disabled,
                ExpectedInterval = interval,
                NextRunUtc = null,
            };
        }

        var lastSuccess = await _history.GetLastSuccessfulRunAsync(job.Id, cancellationToken);
        var lastAttempt = await _history.GetLastRunAsync(job.Id, cancellationToken);

        // A success with no completion time falls back to its start time, so its age is measured
        // from when it began.
        var lastSuccessUtc = lastSuccess?.CompletedAtUtc ?? lastSuccess?.StartedAtUtc;
        TimeSpan? sinceSuccess = lastSuccessUtc is { } at ? now - at : null;

        var report = new JobHealthReport
        {
            JobId = job.Id,
            JobName = job.Name,
            State = JobHealthState.Ok,
            LastSuccessUtc = lastSuccessUtc,
            LastAttemptUtc = lastAttempt?.StartedAtUtc,
            NextRunUtc = nextRun,
            TimeSinceLastSuccess = sinceSuccess,
            ExpectedInterval = interval,
        };

        // Прогон уже идёт: если он подозрительно затянулся, показывать «выполняется» нельзя — иначе зависание не будет видно ни в UI, ни в уведомлениях.
        var overdueAllowance = interval * Math.Max(1d, settings.Scheduler.WatchdogOverdueFactor);
        // Either signal counts as running: the lock covers a run not yet written to history, the
        // history status covers a run whose lock is held elsewhere.
        if (_jobLocks.IsRunning(job.Id) || lastAttempt?.Status == BackupStatus.Running)
        {
            // Only a history record gives a start time, so a run seen only through the lock is
            // always reported as Running, never Overdue.
            if (interval > TimeSpan.Zero && lastAttempt?.Status == BackupStatus.Running)
            {
                var startedAt = lastAttempt.StartedAtUtc;
                // With a factor below 1 the allowance is still one full interval; for example a 24
                // h interval with factor 1.5 flags a run older than 36 h.
                if (now - startedAt > overdueAllowance)
                {
                    return report with
                    {
                        State = JobHealthState.Overdue,
                        Reason = $"Копия выполняется подозрительно долго — с {startedAt.ToLocalTime():dd.MM.yyyy HH:mm}. " +
                                 "Возможно, она зависла: проверьте связь с хранилищем или отмените запуск.",
                    };
                }
            }

            return report with { State = JobHealthState.Running };
        }

        // Интервал с нулём — «только вручную»: просрочиться нечему, сравнивать не с чем.
        if (interval <= TimeSpan.Zero)
        {
            return lastAttempt?.Status == BackupStatus.Failed
                ? report with { State = JobHealthState.Problem, Reason = lastAttempt.ErrorMessage ?? "Последний запуск завершился ошибкой." }
                : report;
        }

        var overdueAfter = interval * Math.Max(1d, settings.Scheduler.WatchdogOverdueFactor);

        // A job that has never succeeded is Ok only when it has never been attempted; one attempt
        // that did not fail is enough to make it Overdue.
        if (lastSuccessUtc is null)
        {
            return lastAttempt is null
                ? report
                : report with
                {
                    State = lastAttempt.Status == BackupStatus.Failed ? JobHealthState.Problem : JobHealthState.Overdue,
                    Reason = lastAttempt.Status == BackupStatus.Failed
                        ? lastAttempt.ErrorMessage ?? "Последний запуск завершился ошибкой, успешных копий нет."
                        : "Успешных резервных копий ещё не было.",
                };
        }

        // Копия из будущего — не «здоровая копия», а признак, что часы сбиты: сравнивать не с чем, и молчать тоже нельзя.
        if (sinceSuccess is { } age && age < -TimeSpan.FromMinutes(5))
        {
            return report with
            {
                State = JobHealthState.Overdue,
                Reason = $"Последняя успешная копия датирована {lastSuccessUtc.Value.ToLocalTime():dd.MM.yyyy HH:mm} — позже, чем сейчас на часах компьютера. " +
                         "Проверьте дату и время (часто это севшая батарейка BIOS).",
            };
        }

        // Сбой после последней успешной копии проверяется до свежести: иначе ошибка последнего запуска не была бы видна, пока копия ещё свежая.
        if (lastAttempt?.Status == BackupStatus.Failed && lastSuccessUtc is { } successAt && successAt < lastAttempt.StartedAtUtc)
        {
            return report with
            {
                State = JobHealthState.Problem,
                Reason = lastAttempt.ErrorMessage ?? "Последний запуск завершился ошибкой.",
            };
        }

        // The comparison is strict: with a 24 h interval and factor 1, exactly 24 h since success
        // is still Ok.
        if (sinceSuccess > overdueAfter)
        {
            return report with
            {
                State = JobHealthState.Overdue,
                Reason = "Нет успешной резервной копии дольше ожидаемого интервала.",
            };
        }

        return report;
    }

    private async Task PublishProblemAsync(BackupJob job, JobHealthReport report, CancellationToken cancellationToken)
    {
        _logger.LogWarning(
            "Контроль выполнения: задание «{JobName}» в состоянии {State}. {Reason}",
            job.Name,
            report.State,
            report.Reason);

        await _notifications.PublishAsync(
            new BackupWatchdogWarningEvent
            {
                OccurredAtUtc = _timeProvider.GetUtcNow(),
                JobId = job.Id,
                JobName = job.Name,
                TimeSinceLastSuccess = report.TimeSinceLastSuccess ?? TimeSpan.Zero,
                ExpectedInterval = report.ExpectedInterval,
                LastSuccessUtc = report.LastSuccessUtc,
                Health = report.State,
                Reason = report.Reason,
            },
            cancellationToken);
    }

    private async Task PublishRecoveryIfNeededAsync(BackupJob job, JobHealthReport report, CancellationToken cancellationToken)
    {
        var alert = await _alertState.GetAsync(AlertKey(job.Id), cancellationToken);

        // Recovery is announced only for an alert that is still open; a missing, normal or already
        // resolved record stays silent, so one outage gives one notice.
        if (alert is null || alert.State is AlertState.None or AlertState.Resolved)
        {
            return;
        }

        // The recovering success must be newer than the first detection; an older success would
        // only describe the state before the outage.
        if (report.LastSuccessUtc is not { } recoveredAt || recoveredAt <= alert.FirstDetectedUtc)
        {
            return;
        }

        // The outage runs from first detection to the new success, for example detected at 10:00
        // and recovered at 14:30 gives 4 h 30 min.
        var outage = recoveredAt - alert.FirstDetectedUtc;
        // The last success before the outage is the newest one older than the first detection.
        var beforeOutage = (await _history.GetSuccessfulRunsWithArchiveAsync(job.Id, cancellationToken))
            .Select(r => r.CompletedAtUtc ?? r.StartedAtUtc)
            .Where(at => at < alert.FirstDetectedUtc)
            .Max(at => (DateTimeOffset?)at);

        _logger.LogInformation(
            "Контроль выполнения: работа задания «{JobName}» восстановлена, период недоступности {Outage}",
            job.Name,
            outage);

        await _notifications.PublishAsync(
            new BackupRecoveredEvent
            {
                OccurredAtUtc = _timeProvider.GetUtcNow(),
                JobId = job.Id,
                JobName = job.Name,
                OutageDuration = outage,
                LastSuccessBeforeOutageUtc = beforeOutage,
            },
            cancellationToken);

        // Saved after the notice is published: if publishing throws, the alert stays open and the
        // next check retries.
        await _alertState.SaveAsync(
            alert with { State = AlertState.Resolved, LastSentUtc = _timeProvider.GetUtcNow() },
            cancellationToken);
    }

    private static bool IsWatchdogEnabled(BackupJob job, AppSettings settings) => job.Enabled && settings.Notifications.WatchdogEnabled;

    /// <summary>Человекочитаемая длительность для тела уведомления.</summary>
    public static string FormatDuration(TimeSpan duration)
    {
        // Only two units are shown and lower parts are cut off, for example 1 day 5 h 59 min
        // becomes "1 дн 5 ч".
        if (duration.TotalDays >= 1)
        {
            return $"{(int)duration.TotalDays} дн {duration.Hours} ч";
        }

        if (duration.TotalHours >= 1)
        {
            return $"{(int)duration.TotalHours} ч {duration.Minutes} мин";
        }

        // Under one minute this prints "0 мин"; negative durations are not handled separately.
        return $"{(int)duration.TotalMinutes} мин";
    }
}
