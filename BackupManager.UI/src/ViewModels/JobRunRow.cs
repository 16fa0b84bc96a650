/*
 * Wraps one run record and derives the display texts of a table row from it, using dashes for
 * values that are missing or not yet known.
 */
using BackupManager.Application.Formatting;
using BackupManager.Core.Model;

namespace BackupManager.UI.ViewModels;

/// <summary>Строка таблицы запусков задания.</summary>
public sealed class JobRunRow
{
    public JobRunRow(BackupRunRecord record)
    {
        Record = record;
    }

    public BackupRunRecord Record { get; }

    public string StartedText => Record.StartedAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss");

    public string CompletedText => Record.CompletedAtUtc is { } completed
        ? completed.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss")
        : "—";

    /// <summary>
    /// A run without a scheduled time is shown as started manually.
    /// </summary>
    public string TriggerText => Record.ScheduledForUtc is null ? "Вручную" : "По расписанию";

    /// <summary>
    /// Any status not listed here is shown as waiting.
    /// </summary>
    public string StatusText => Record.Status switch
    {
        BackupStatus.Success => "Копия создана успешно",
        BackupStatus.CompletedWithWarnings => "Создана с предупреждениями",
        BackupStatus.Failed => "Завершилось ошибкой",
        BackupStatus.Cancelled => "Прервано",
        BackupStatus.Running => "Выполняется",
        BackupStatus.Queued => "В очереди",
        _ => "Ожидание",
    };

    public string TypeText => Record.BackupType switch
    {
        Core.Model.BackupType.Incremental => "Добавочная",
        Core.Model.BackupType.Differential => "Разностная",
        _ => "Полная",
    };

    /// <summary>
    /// Zero counts and zero sizes appear as a dash rather than as 0.
    /// </summary>
    public string FilesText => Record.FileCount > 0 ? Record.FileCount.ToString() : "—";

    public string SizeText => Record.ArchiveSizeBytes > 0 ? DisplayFormat.FormatSize(Record.ArchiveSizeBytes) : "—";

    /// <summary>
    /// Only a completed run has a duration; a run still in progress shows a dash.
    /// </summary>
    public string DurationText => Record.CompletedAtUtc is { } completed
        ? DisplayFormat.FormatDuration(completed - Record.StartedAtUtc)
        : "—";

    /// <summary>
    /// Cancelled runs count as failures along with failed ones.
    /// </summary>
    public bool IsFailure => Record.Status is BackupStatus.Failed or BackupStatus.Cancelled;

    public bool IsWarning => Record.Status == BackupStatus.CompletedWithWarnings;
}
