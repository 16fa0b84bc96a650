/*
 * The checks run in a fixed order: name and id, the requirement of the job's kind, source paths,
 * every storage, retention and retry counts, then the schedule. The first failing check throws
 * through Fail, so a job with several problems reports only the earliest one. The two address
 * helpers are public and also serve the storage checks here.
 */
using BackupManager.Core.Errors;
using BackupManager.Core.Model;

namespace BackupManager.Application.Jobs;

/// <summary>Проверка задания целиком перед сохранением и перед каждым запуском.</summary>
public static class JobValidator
{
    /// <summary>Бросает <see cref="ConfigurationException"/> с текстом для пользователя.</summary>
    public static void EnsureValid(BackupJob job)
    {
        if (string.IsNullOrWhiteSpace(job.Name))
            Fail("У задания нет названия.", job, "Name пусто.");
        if (job.Id == Guid.Empty)
            Fail($"У задания «{job.Name}» нет идентификатора.", job, "Id = Guid.Empty.");

        // When Kind is unset, it is inferred. A Database section makes it Databases, otherwise a
        // OneC section makes it OneC, otherwise Files. For example, Kind null, Database null and
        // OneC set gives OneC.
        var kind = job.Kind ?? (job.Database is not null ? JobKind.Databases : job.OneC is not null ? JobKind.OneC : JobKind.Files);
        // Each case tests only its own kind's requirement. If that requirement is met, or the kind
        // has no case, the switch ends without an error.
        switch (kind)
        {
            case JobKind.Files when job.Sources.Count == 0:
                Fail($"В задании «{job.Name}» не выбрано ни одной папки.", job, "Sources пуст.");
                break;
            case JobKind.Databases when job.Database is null || string.IsNullOrWhiteSpace(job.Database.Server):
                Fail($"В задании «{job.Name}» не указан сервер баз данных.", job, "Database или Database.Server пусто.");
                break;
            case JobKind.OneC when job.OneC is null || job.OneC.Bases.Count == 0:
                Fail($"В задании «{job.Name}» не выбрано ни одной базы 1С.", job, "OneC.Bases пуст.");
                break;
        }

        // Sources are checked for every kind, not only Files. Each path must be non-blank and
        // rooted after trimming, so a bare folder name fails.
        foreach (var source in job.Sources)
        {
            if (string.IsNullOrWhiteSpace(source.Path) || !Path.IsPathRooted(source.Path.Trim()))
                Fail($"Папка «{source.Path}» задания «{job.Name}» должна быть указана полным путём.", job, $"Источник «{source.Path}».");
        }

        // Pairs each storage with its position, so user text numbers storages from 1 and technical
        // text indexes them from 0.
        foreach (var (storage, index) in job.AllStorages.Select((s, i) => (s, i)))
        {
            // With a single storage the user text leaves out the number.
            var where = job.AllStorages.Count > 1 ? $"хранилище №{index + 1}" : "хранилище";
            if (string.IsNullOrWhiteSpace(storage.Host))
                Fail($"В задании «{job.Name}»: {where} — не указан адрес.", job, $"Storage[{index}].Host пусто.");
            // Port 0 passes; only values below 0 or above 65535 fail.
            if (storage.Port is < 0 or > 65535)
                Fail($"В задании «{job.Name}»: {where} — порт {storage.Port} вне 0–65535.", job, $"Storage[{index}].Port.");
            // Network shares and WebDAV addresses get format checks and S3 needs a bucket. Other
            // kinds only need a host and a port in range.
            if (storage.Kind == StorageKind.NetworkShare && !IsSharePath(storage.Host))
                Fail($"В задании «{job.Name}»: {where} — путь к сетевой папке указывается как \\\\сервер\\папка или папка на диске.", job, $"Storage[{index}].Host = «{storage.Host}».");
            if (storage.Kind == StorageKind.WebDav && !IsWebDavAddress(storage.Host))
                Fail($"В задании «{job.Name}»: {where} — адрес WebDAV указывается целиком, начиная с https://.", job, $"Storage[{index}].Host = «{storage.Host}».");
            if (storage.Kind == StorageKind.S3 && string.IsNullOrWhiteSpace(storage.S3Bucket))
                Fail($"В задании «{job.Name}»: {where} — не указан бакет S3.", job, $"Storage[{index}].S3Bucket пусто.");
        }

        if (job.Retention.KeepLastCount < 1)
            Fail($"В задании «{job.Name}» число хранимых копий должно быть не меньше 1.", job, $"Retention.KeepLastCount = {job.Retention.KeepLastCount}.");
        if (job.Retry.MaxAttempts < 1)
            Fail($"В задании «{job.Name}» число попыток должно быть не меньше 1.", job, $"Retry.MaxAttempts = {job.Retry.MaxAttempts}.");

        var schedule = job.Schedule;
        // Arms are tried in order and the first match wins, so the time-of-day arm is reached only
        // when no kind-specific arm matched. For example, EveryNMonths with IntervalMonths 0 and
        // DayOfMonth 40 reports only the interval problem.
        var scheduleProblem = schedule.Kind switch
        {
            ScheduleKind.EveryNHoursMinutes when schedule.IntervalMinutes < 1 => "интервал в минутах должен быть не меньше 1",
            ScheduleKind.EveryNDays when schedule.IntervalDays < 1 => "интервал в днях должен быть не меньше 1",
            ScheduleKind.EveryNMonths when schedule.IntervalMonths < 1 => "интервал в месяцах должен быть не меньше 1",
            ScheduleKind.Weekly when schedule.DaysOfWeek.Count == 0 => "не выбран ни один день недели",
            ScheduleKind.Monthly or ScheduleKind.EveryNMonths when schedule.DayOfMonth is < 1 or > 31 => "день месяца должен быть от 1 до 31",
            _ when schedule.TimeOfDay < TimeSpan.Zero || schedule.TimeOfDay >= TimeSpan.FromDays(1) => "время запуска вне суток",
            _ => null
        };
        if (scheduleProblem is not null)
            Fail($"Расписание задания «{job.Name}»: {scheduleProblem}.", job, $"Schedule.Kind = {schedule.Kind}.");
    }

    /// <summary>\\сервер\папка, только \\сервер или папка на диске (вне Windows — полный путь).</summary>
    public static bool IsSharePath(string? host)
    {
        // A null host becomes empty, and an empty string fails every branch below.
        var value = host?.Trim() ?? string.Empty;
        // UNC form, with either slash style. After the leading separators are stripped, at least
        // one segment must remain, and no segment may hold a character invalid in file names. So
        // \\server\share passes and a bare \\ fails.
        if (value.StartsWith(@"\\", StringComparison.Ordinal) || value.StartsWith("//", StringComparison.Ordinal))
            return value.TrimStart('\\', '/').Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries) is { Length: > 0 } parts
                   && parts.All(part => part.IndexOfAny(Path.GetInvalidFileNameChars()) < 0);
        // Drive form: a letter and a colon alone, or followed by a separator. "D:" and "D:\backup"
        // pass; "D:backup" fails.
        if (value.Length >= 2 && char.IsAsciiLetter(value[0]) && value[1] == ':')
            return value.Length == 2 || value[2] is '\\' or '/';
        // Any other form passes only outside Windows, and only if it starts at the root.
        return !OperatingSystem.IsWindows() && value.StartsWith('/');
    }

    /// <summary>Полный адрес http:// или https:// с сервером.</summary>
    public static bool IsWebDavAddress(string? host)
        => Uri.TryCreate(host?.Trim(), UriKind.Absolute, out var uri)
           && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
           && !string.IsNullOrEmpty(uri.Host);

    /// <summary>
    /// Always throws, so nothing after a failing call in EnsureValid runs. The technical text
    /// prefixes the job name and id.
    /// </summary>
    private static void Fail(string user, BackupJob job, string technical)
        => throw new ConfigurationException(user, $"Задание «{job.Name}» ({job.Id}): {technical}");
}
