/*
 * Turns notification events into hub reports and queues them in an outbox, deciding for each event
 * whether the hub needs to hear about it again. PublishAsync drives the flow. A backup or restore
 * start first clears the job's attempt alerts. Then, if reporting is enabled, BuildReport maps the
 * event to a report and ShouldReportAsync checks the alert state store. The report is enqueued,
 * and only after a successful enqueue does UpdateAlertStateAsync record what was sent.
 * ResetJobAlertsAsync, ShouldReportAsync and UpdateAlertStateAsync all read or write the same
 * alert records, keyed by the event's deduplication key, and DescribeReason supplies the text they
 * compare.
 */
using System.Globalization;
using BackupManager.Application.Formatting;
using BackupManager.Application.Scheduling;
using BackupManager.Application.Watchdog;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Events;
using BackupManager.Core.Model;
using Microsoft.Extensions.Logging;

namespace BackupManager.Application.Reporting;

/// <summary>
/// Превращает события уведомлений в отчёты для центра и ставит их в очередь отправки.
/// События, для которых отчёт не строится, остаются локальными уведомлениями.
///
/// Дедупликация ведётся в <see cref="IAlertStateStore"/>: событие-проблема отправляется, когда
/// проблемы ещё нет, когда отличается попытка запуска или суть проблемы, либо спустя
/// ReminderInterval после прошлого отчёта.
/// Новая попытка запуска снимает проблемы задания — после неё проблема ставится заново.
/// </summary>
public sealed class HubEventReporter : INotificationDispatcher
{
    private readonly ReportOutbox _outbox;
    private readonly IJobRepository _jobs;
    private readonly IAlertStateStore _alertState;
    private readonly ISettingsRepository _settings;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<HubEventReporter> _logger;
    /// <summary>
    /// Stamped into every report built by Base.
    /// </summary>
    private readonly string _appVersion;
    /// <summary>
    /// Used only by Time, so every timestamp written into report text appears in this zone rather
    /// than in UTC.
    /// </summary>
    private readonly TimeZoneInfo _displayTimeZone;

    public HubEventReporter(ReportOutbox outbox, IJobRepository jobs, IAlertStateStore alertState,
        ISettingsRepository settings, TimeProvider timeProvider, ILogger<HubEventReporter> logger,
        string appVersion = "1.0.0", TimeZoneInfo? displayTimeZone = null)
    {
        _outbox = outbox;
        _jobs = jobs;
        _alertState = alertState;
        _settings = settings;
        _timeProvider = timeProvider;
        _logger = logger;
        _appVersion = appVersion;
        // Without an explicit zone, report texts use the machine's local time.
        _displayTimeZone = displayTimeZone ?? TimeZoneInfo.Local;
    }

    public async Task PublishAsync(NotificationEvent notificationEvent, CancellationToken cancellationToken)
    {
        try
        {
            // One timestamp is taken per event and shared by the reset, the report, the reminder
            // check and the saved record, so they all agree exactly.
            var now = _timeProvider.GetUtcNow();
            // The reset runs before the Enabled check, so a new attempt clears the job's alerts
            // even while the hub connection is off.
            if (notificationEvent.Kind is NotificationKind.BackupStarted or NotificationKind.RestoreStarted
                && notificationEvent.JobId is { } startedJobId)
            {
                // Новая попытка снимает проблему задания: если она снова упадёт, прилетит новый случай.
                await ResetJobAlertsAsync(startedJobId, now, cancellationToken);
            }

            var settings = await _settings.GetAsync(cancellationToken);
            if (!settings.Reporting.Enabled)
            {
                return; // подключение к центру выключено — отчёты не ведём и не учитываем
            }

            // Events without a job id build their report from event fields alone, and Base then
            // leaves client, storage host and expected interval empty or zero.
            var job = notificationEvent.JobId is { } jobId
                ? await _jobs.GetAsync(jobId, cancellationToken)
                : null;

            var report = BuildReport(notificationEvent, job, now);
            // A null report means the event kind has no hub report, so no deduplication check and
            // no alert state change happen for it.
            if (report is null) return;

            if (!await ShouldReportAsync(notificationEvent, settings.Notifications.ReminderInterval, now, cancellationToken))
            {
                return;
            }

            // Отчёт ставится в очередь, а не отправляется напрямую.
            if (!await _outbox.EnqueueAsync(report, cancellationToken)) return;

            _logger.LogInformation("Событие {Kind} задания «{JobName}» поставлено в очередь отчётов для центра ({ReportKind}, {ReportId})",
                notificationEvent.Kind, report.JobName ?? "—", report.Kind, report.ReportId);

            // State is written only after a successful enqueue, so LastSentUtc reflects a report
            // that actually reached the outbox.
            await UpdateAlertStateAsync(notificationEvent, now, cancellationToken);
        }
        catch (Exception ex) // отчёт — вторичен: сбой здесь не должен рушить вызывающий процесс
        {
            // Every exception, including cancellation, is logged here and not rethrown, so the
            // caller never sees a reporting failure.
            _logger.LogError(ex, "Событие {Kind} задания {JobId} не отправлено в центр отчётов",
                notificationEvent.Kind, notificationEvent.JobId);
        }
    }

    /// <summary>
    /// Maps each event type to a report kind and status, and fills the text fields on top of the
    /// common fields from Base through a with-expression.
    /// </summary>
    private BackupReport? BuildReport(NotificationEvent e, BackupJob? job, DateTimeOffset now)
    {
        switch (e)
        {
            case BackupMissedEvent missed:
                // A missed run that is being caught up right now is reported as Missed, and one
                // that will wait for the next schedule slot is reported as Failed.
                return Base(e, job, now, ReportKind.MissedExecution,
                    missed.WillRunNow ? BackupStatus.Missed : BackupStatus.Failed) with
                {
                    StartedAtUtc = missed.ScheduledForUtc,
                    ErrorMessage = $"Запуск по расписанию {Time(missed.ScheduledForUtc)} пропущен: {missed.Reason} "
                                   + (missed.WillRunNow
                                       ? "Пропущенная копия делается сейчас — её итог придёт отдельным отчётом."
                                       : "Автоматический запуск пропущенных копий в задании выключен: копия будет по расписанию."),
                    TechnicalDetails = $"Служба запущена {Time(missed.ServiceStartedAtUtc)}.",
                };

            case RestoreSucceededEvent restored:
                // The start time is derived from the end. For example, an event at 12:30 with a
                // duration of 90 minutes gives a start time of 11:00.
                return Base(e, job, now, ReportKind.Restore, BackupStatus.Success) with
                {
                    RunId = restored.RestoreId,
                    StartedAtUtc = restored.OccurredAtUtc - restored.Duration,
                    ArchiveFileName = restored.ArchiveFileName,
                    FileCount = restored.FilesRestored,
                    TechnicalDetails = $"Папка: {restored.DestinationPath}. Восстановлено файлов: {restored.FilesRestored}" +
                                       (restored.FilesSkipped > 0 ? $", пропущено (уже были): {restored.FilesSkipped}" : string.Empty) +
                                       (restored.FilesOverwritten > 0 ? $", перезаписано: {restored.FilesOverwritten}" : string.Empty) +
                                       $". Длительность: {DisplayFormat.FormatDuration(restored.Duration)}.",
                };

            case RestoreFailedEvent restoreFailed:
                return Base(e, job, now, ReportKind.Restore, BackupStatus.Failed) with
                {
                    RunId = restoreFailed.RestoreId, ArchiveFileName = restoreFailed.ArchiveFileName,
                    ErrorCategory = restoreFailed.Category, ErrorMessage = restoreFailed.Reason,
                };

            case RestoreCancelledEvent restoreCancelled:
                return Base(e, job, now, ReportKind.Restore, BackupStatus.Cancelled) with
                {
                    RunId = restoreCancelled.RestoreId, ArchiveFileName = restoreCancelled.ArchiveFileName,
                    ErrorMessage = "Восстановление прервано.",
                };

            case ServiceErrorEvent serviceError:
                return Base(e, job, now, ReportKind.SystemAlert, BackupStatus.Failed) with
                {
                    ErrorMessage = serviceError.Reason, TechnicalDetails = $"Компонент: {serviceError.Component}.",
                };

            case StorageUnavailableEvent unavailable:
                return Base(e, job, now, ReportKind.SystemAlert, BackupStatus.Failed) with
                {
                    ErrorMessage = $"Хранилище {unavailable.Host} недоступно: {unavailable.Reason}",
                    TechnicalDetails = "Компонент: проверка хранилища.",
                };

            case StorageFileMissingEvent fileMissing:
                return Base(e, job, now, ReportKind.SystemAlert, BackupStatus.Failed) with
                {
                    ArchiveFileName = fileMissing.ArchiveFileName, RemotePath = fileMissing.RemotePath,
                    ErrorMessage = $"Копии «{fileMissing.ArchiveFileName}» нет на хранилище, хотя в истории она числится созданной: её удалили вручную или хранилище потеряло данные.",
                    TechnicalDetails = $"Компонент: проверка хранилища. Путь: {fileMissing.RemotePath}.",
                };

            case BackupWatchdogWarningEvent watchdog:
                return Base(e, job, now, ReportKind.SystemAlert, BackupStatus.Failed) with
                {
                    ErrorMessage = DescribeWatchdog(watchdog),
                    TechnicalDetails = "Компонент: контроль выполнения.",
                };

            default:
                return null; // не несут отчёт
        }
    }

    /// <summary>
    /// Builds the fields shared by all reports. Each call creates a fresh ReportId, and the job's
    /// stored name takes priority over the name carried by the event.
    /// </summary>
    private BackupReport Base(NotificationEvent e, BackupJob? job, DateTimeOffset now, ReportKind kind, BackupStatus status) =>
        new()
        {
            ReportId = Guid.NewGuid(), CreatedAtUtc = now, Kind = kind,
            ClientName = job?.ClientName,
            MachineName = Environment.MachineName, AppVersion = _appVersion,
            JobId = e.JobId, JobName = job?.Name ?? e.JobName, RunId = e.RunId,
            CompletedAtUtc = e.OccurredAtUtc,
            Status = status,
            StorageHost = job is null ? null : $"{job.Storage.Host}:{job.Storage.Port}",
            ExpectedInterval = job is null ? TimeSpan.Zero : ScheduleCalculator.GetExpectedInterval(job.Schedule),
        };

    /// <summary>
    /// Builds a sentence from the time since the last success and the expected interval, then adds
    /// either the last success time or a note that no copy ever succeeded. The event's Reason is
    /// appended only when it is not blank.
    /// </summary>
    private string DescribeWatchdog(BackupWatchdogWarningEvent e) =>
        $"Резервные копии не создаются: успешной копии нет {DisplayFormat.FormatDuration(e.TimeSinceLastSuccess)} " +
        $"при ожидаемом интервале {DisplayFormat.FormatDuration(e.ExpectedInterval)}. " +
        (e.LastSuccessUtc is { } last ? $"Последняя успешная копия — {Time(last)}." : "Успешных копий не было ни разу.") +
        (string.IsNullOrWhiteSpace(e.Reason) ? string.Empty : $" {e.Reason}");

    /// <summary>
    /// Converts the instant into the display zone and formats it day-first with a 24-hour clock.
    /// </summary>
    private string Time(DateTimeOffset utc) =>
        TimeZoneInfo.ConvertTime(utc, _displayTimeZone).ToString("dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("ru-RU"));

    private async Task<bool> ShouldReportAsync(NotificationEvent notificationEvent, TimeSpan reminderInterval,
        DateTimeOffset now, CancellationToken cancellationToken)
    {
        var key = notificationEvent.DeduplicationKey;
        // Events without a deduplication key are reported every time and never touch the alert
        // store.
        if (key is null) return true;

        var record = await _alertState.GetAsync(key, cancellationToken);

        // A missing, None or Resolved record means there is no open problem, so any problem event
        // counts as new.
        if (record is null or { State: AlertState.None or AlertState.Resolved })
        {
            return true; // проблемы не было (или центр почистил) — её факт достоин отчёта
        }

        // This comparison is skipped when the event has no RunId, so run-less events fall through
        // to the reason and reminder checks.
        if (notificationEvent.RunId is { } runId && record.RunId != runId)
        {
            return true; // новый случай новой попытки: отличается попытка запуска задания
        }

        // The reason is compared ordinally with DescribeReason. A missed event for a different
        // scheduled slot therefore produces a new report even while the record is still Active.
        if (!string.Equals(record.Reason, DescribeReason(notificationEvent), StringComparison.Ordinal))
        {
            return true; // та же проблема, но суть другая
        }

        // Reminder example: with a four-hour interval and a last send at 10:00, an event at 13:00
        // is suppressed and one at 14:00 is sent. A record without LastSentUtc never triggers a
        // reminder.
        if (record.LastSentUtc is { } lastSent && now - lastSent >= reminderInterval)
        {
            _logger.LogInformation("Повторный отчёт о нерешённой проблеме {Key}: прошло {Elapsed}", key, now - lastSent);
            return true;
        }

        _logger.LogDebug("Событие {Kind} не отправлено: отчёт о проблеме {Key} уже ушёл в центр",
            notificationEvent.Kind, key);
        return false; // центр уже видит нерешённую проблему
    }

    private async Task UpdateAlertStateAsync(NotificationEvent notificationEvent, DateTimeOffset now, CancellationToken cancellationToken)
    {
        var key = notificationEvent.DeduplicationKey;
        if (key is null) return;

        // The existing record is read again only to decide whether FirstDetectedUtc continues an
        // open problem or starts a new one.
        var existing = await _alertState.GetAsync(key, cancellationToken);
        // Restored events are saved as Resolved rather than Active; all other events are saved as
        // Active.
        var state = notificationEvent.Kind is NotificationKind.StorageRestored or NotificationKind.ServiceRestored
            ? AlertState.Resolved
            : AlertState.Active;

        await _alertState.SaveAsync(new AlertRecord
        {
            Key = key,
            State = state,
            Reason = DescribeReason(notificationEvent),
            FirstDetectedUtc = existing is null || existing.State is AlertState.None or AlertState.Resolved
                ? now
                : existing.FirstDetectedUtc,
            LastSentUtc = now,
            RunId = notificationEvent.RunId,
        }, cancellationToken);
    }

    /// <summary>Новая попытка запуска снимает проблемы задания — после неё проблема ставится заново.</summary>
    private async Task ResetJobAlertsAsync(Guid jobId, DateTimeOffset now, CancellationToken cancellationToken)
    {
        // Job records are picked by the "{jobId}:" key prefix. The watchdog key is excluded by
        // exact match even when it shares that prefix.
        var all = await _alertState.GetAllAsync(cancellationToken);
        var watchdogKey = BackupWatchdog.AlertKey(jobId);
        foreach (var record in all.Where(r => r.Key.StartsWith($"{jobId}:", StringComparison.Ordinal)))
        {
            // Снимает проблемы попыток; проблему контроля выполнения не трогает — её снимает
            // успешная копия, а не попытка запуска.
            if (record.State != AlertState.None && !string.Equals(record.Key, watchdogKey, StringComparison.Ordinal))
            {
                // Records already in the None state are left untouched. Setting None makes the
                // next problem event for this key pass ShouldReportAsync immediately.
                await _alertState.SaveAsync(record with { State = AlertState.None, LastSentUtc = now }, cancellationToken);
            }
        }
    }

    /// <summary>Суть случая для сравнения: по ней различаются «та же проблема» и «другая проблема».</summary>
    private static string DescribeReason(NotificationEvent notificationEvent) => notificationEvent switch
    {
        BackupWatchdogWarningEvent e => e.Health.ToString(),
        StorageUnavailableEvent e => e.Reason,
        StorageFileMissingEvent e => e.ArchiveFileName,
        ServiceErrorEvent e => e.Reason,
        BackupMissedEvent e => e.ScheduledForUtc.ToString("O", CultureInfo.InvariantCulture),
        _ => notificationEvent.Kind.ToString(),
    };
}
