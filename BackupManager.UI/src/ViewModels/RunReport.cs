/*
 * Turns one BackupRunRecord into a multi-line text report with Russian labels. Build adds lines in
 * a fixed order: job and timing, copy kind and sizes, per-storage delivery or a single remote
 * path, and attempts and run id. After these come the missing-file, error and warning blocks, each
 * set off by a blank line, and the result is joined with Environment.NewLine. Phrasing comes from
 * DescribeType, DescribeCompression and DescribeCategory, and byte amounts from
 * DisplayFormat.FormatSize. The class keeps no state.
 */
using BackupManager.Application.Formatting;
using BackupManager.Core.Model;

namespace BackupManager.UI.ViewModels;

/// <summary>
/// Развёрнутый отчёт о запуске копирования: время начала и завершения, длительность,
/// вид копии, файлы, объём и размер архива, доставка на хранилища, причина ошибки
/// и предупреждения.
/// </summary>
public static class RunReport
{
    /// <summary>
    /// Короткое предложение по категории ошибки. Намеренно без кодов источников
    /// ошибок — пользователь ориентируется по этим формулировкам.
    /// </summary>
    public static string DescribeCategory(ErrorCategory category) => category switch
    {
        ErrorCategory.Configuration     => "ошибка настроек задания",
        ErrorCategory.Authentication    => "сервер не принял имя пользователя или пароль",
        ErrorCategory.Network           => "сеть недоступна или связь оборвалась",
        ErrorCategory.Timeout           => "сервер не ответил вовремя",
        ErrorCategory.StorageFull       => "хранилище отказало (нет места или доступа)",
        ErrorCategory.Input            => "ошибка чтения или записи на диске",
        ErrorCategory.Archive           => "ошибка архива",
        ErrorCategory.Cancelled         => "операция отменена",
        ErrorCategory.DatabaseServer    => "сервер баз данных не отвечает или отказал в копии",
        ErrorCategory.DatabaseProcessing => "1С не выгрузила базу — чаще всего в ней работают пользователи",
        _                              => "причина не определена"
    };

    /// <summary>
    /// A null run yields an empty string rather than an exception; stored UTC times are shown
    /// converted to local time.
    /// </summary>
    public static string Build(BackupRunRecord run)
    {
        if (run is null) return string.Empty;

        var lines = new List<string>
        {
            "Задание: " + run.JobName,
            "Начало: " + run.StartedAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss")
        };

        // Completion and duration lines appear only when a completion time is recorded, so
        // unfinished runs skip both.
        if (run.CompletedAtUtc is { } finished)
        {
            lines.Add("Завершение: " + finished.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"));
            // Duration is taken from the UTC difference, so the local-time conversion cannot skew
            // it; start 10:00:00 and finish 10:07:30 give 7.5 minutes, printed with one decimal in
            // the current culture.
            lines.Add("Длительность: " + (finished - run.StartedAtUtc).TotalMinutes.ToString("0.0") + " мин");
        }

        if (run.ScheduledForUtc is { } scheduled)
            lines.Add("Запланировано на: " + scheduled.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));

        lines.Add("Вид копии: " + DescribeType(run.BackupType));
        lines.Add("Файлов: " + run.FileCount);
        lines.Add("Объём исходных данных: " + DisplayFormat.FormatSize(run.TotalBytes));
        lines.Add("Размер архива: " + DisplayFormat.FormatSize(run.ArchiveSizeBytes)
            + DescribeCompression(run.TotalBytes, run.ArchiveSizeBytes));

        if (run.ArchiveFileName is not null)
            lines.Add("Архив: " + run.ArchiveFileName);

        if (run.ArchiveSha256 is not null)
            lines.Add("SHA-256: " + run.ArchiveSha256);

        // Per-storage entries take precedence, and the single RemotePath line appears only when
        // there are none; zero-based Index is shown plus one, so index 0 prints as №1.
        if (run.Storages.Count > 0)
        {
            lines.Add("Хранилища:");
            foreach (var d in run.Storages)
            {
                // The kept-copies count is appended only when positive, and a failed delivery
                // without a message gets a fallback text.
                lines.Add(d.Delivered
                    ? $"  ✓ №{d.Index + 1} {d.Storage}: {d.RemotePath}" +
                      (d.BackupsKept > 0 ? $", копий там: {d.BackupsKept}" : string.Empty)
                    : $"  ✗ №{d.Index + 1} {d.Storage}: копии нет — {d.ErrorMessage ?? "причина не записана"}");
            }
        }
        else if (run.RemotePath is not null)
        {
            lines.Add("Путь на хранилище: " + run.RemotePath);
        }

        lines.Add("Попыток: " + run.AttemptCount);
        lines.Add("Идентификатор запуска: " + run.RunId);

        if (run.RemoteFileMissing)
        {
            lines.Add(string.Empty);
            lines.Add("ВНИМАНИЕ: файл этой копии отсутствует на удалённом хранилище.");
        }

        if (run.ErrorMessage is not null)
        {
            lines.Add(string.Empty);
            lines.Add("Причина ошибки: " + run.ErrorMessage);
            // The category line is added only when both an error message and a category are
            // present.
            if (run.ErrorCategory is { } category)
                lines.Add("Причина по категории: " + DescribeCategory(category));
        }

        if (run.Warnings.Count > 0)
        {
            lines.Add(string.Empty);
            lines.Add($"Предупреждения ({run.Warnings.Count}):");
            // At most 50 warnings are listed while the header shows the full count; 73 warnings
            // give 50 bullets and then a line for the remaining 23.
            lines.AddRange(run.Warnings.Take(50).Select(w => "  • " + w));
            if (run.Warnings.Count > 50)
                lines.Add($"  …и ещё {run.Warnings.Count - 50}");
        }

        return string.Join(Environment.NewLine, lines);
    }

    private static string DescribeCompression(long totalBytes, long archiveSizeBytes)
    {
        // Returns nothing when either size is zero or negative, which also avoids dividing by
        // zero.
        if (totalBytes <= 0 || archiveSizeBytes <= 0) return string.Empty;
        // Example: 1000 source bytes and a 250-byte archive give 75.0; 1000 and 990 give 1.0,
        // below 2, so the "barely compresses" wording is used; a 1100-byte archive gives −10, the
        // "archive larger" note.
        var savedPercent = 100.0 * (totalBytes - archiveSizeBytes) / totalBytes;
        if (savedPercent < 0) return " (архив больше исходных данных: они уже сжаты)";
        return savedPercent < 2 ? $" (сжатие {savedPercent:0.0} % — данные почти не сжимаются)"
                                : $" (сжатие {savedPercent:0.0} %)";
    }

    /// <summary>
    /// Any value other than Incremental or Differential is described as a full copy.
    /// </summary>
    private static string DescribeType(BackupType type) => type switch
    {
        BackupType.Incremental  => "добавочная (только изменения с прошлого раза)",
        BackupType.Differential => "разностная (все изменения после полной)",
        _                       => "полная"
    };
}
