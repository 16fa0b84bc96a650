/*
 * Serializes jobs, with secret values looked up by their secret ids, into a versioned transfer
 * file, and parses such a file back with structural and per-job validation. BuildPlan then matches
 * the parsed jobs to existing ones by Id. Parse throws ConfigurationException for each rejection
 * it detects itself, and BuildPlan relies on Parse having run, since it assumes every entry has a
 * job.
 */
using BackupManager.Application.Serialization;
using BackupManager.Core.Errors;
using BackupManager.Core.Model;

namespace BackupManager.Application.Jobs;

// Перенос заданий между установками: экспорт заданий и их
// секретов в JSON-файл и его чтение без записи состояния.
public static class JobTransfer
{
    /// <summary>
    /// The version follows the richest feature any job uses: for example, a single job with a
    /// database but no shadow copy, 1C or archive secret gets version 2.
    /// </summary>
    public static string Export(
        IReadOnlyList<BackupJob> jobs,
        IReadOnlyDictionary<string, string>? passwords = null)
    {
        // Версия текущего набора: формат версии 3 — только когда у набора заданий есть
        // теневое копирование, 1С или защищённый архив, версии 2 — только когда есть
        // дополнительные хранилища или БД, и 1 — в
        // противном случае: чтобы экспорт самого простого набора читался прежними
        // версиями программы без ложного отказа «требуется обновление».
        var version = jobs.Any(static job =>
            job.ShadowCopy != ShadowCopyMode.Off
            || job.OneC != null
            || job.ArchivePasswordSecretId != null)
            ? 3
            : jobs.Any(static job => job.AdditionalStorages.Count > 0 || job.Database != null)
                ? 2
                : 1;

        // A null passwords dictionary yields null passwords and empty lists. Otherwise
        // AdditionalPasswords keeps one entry per additional storage, in order, with null for ids
        // not found, so its indices line up with the job's storages.
        var transfer = new JobTransferFile
        {
            Version = version,
            ExportedAtUtc = DateTimeOffset.UtcNow,
            Jobs = jobs.Select(job => new JobTransferEntry
            {
                Job = job,
                Password = ReadPassword(job.Storage),
                AdditionalPasswords = passwords is null
                    ? []
                    : job.AdditionalStorages.Select(ReadPassword).ToList(),
                DatabasePassword = job.Database is not null && passwords is not null
                    && passwords.TryGetValue(job.Database.PasswordSecretId, out var password)
                    ? password
                    : null,
                ArchivePassword = ReadSecret(job.ArchivePasswordSecretId),
                OneCPasswords = passwords is null || job.OneC is null
                    ? []
                    : job.OneC.Bases.Select(b => ReadSecret(b.PasswordSecretId)).ToList()
            }).ToList()
        };

        return BackupJson.Serialize(transfer);

        string? ReadPassword(StorageTarget storage) =>
            passwords?.TryGetValue(storage.PasswordSecretId, out var value) == true ? value : null;

        // Unlike ReadPassword, this skips the lookup for a null or empty id, because the archive
        // secret id is optional.
        string? ReadSecret(string? secretId) =>
            !string.IsNullOrEmpty(secretId) && passwords?.TryGetValue(secretId, out var value) == true
                ? value
                : null;
    }

    public static JobTransferFile Parse(string json)
    {
        // Whitespace-only input is rejected before deserialization, so the user gets an empty-file
        // message instead of a JSON error.
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new ConfigurationException(
                "Файл заданий пуст.",
                "Передана пустая строка вместо содержимого файла переноса.");
        }

        JobTransferFile? file;
        try
        {
            file = BackupJson.Deserialize<JobTransferFile>(json);
        }
        catch (Exception exception)
        {
            // Every deserializer failure is wrapped here, keeping the original as the inner
            // exception and its message in the second text.
            throw new ConfigurationException(
                "Файл не похож на файл заданий: не удалось разобрать его содержимое.",
                $"Разбор JSON не удался: {exception.Message}", exception);
        }

        // JSON that parses to null, or that has no jobs field, raises no parse error, hence this
        // separate check.
        if (file is null || file.Jobs is null)
        {
            throw new ConfigurationException(
                "Файл не похож на файл заданий: в нём нет списка заданий.",
                "После разбора JSON получен пустой объект или отсутствует поле jobs.");
        }

        // Трёхэтапная проверка целостности формата: версия,
        // наличие и полнота вложенных заданий.
        if (file.Version > 3)
        {
            // Any version up to 3 passes, including values below 1, so every file written by
            // Export is accepted here.
            throw new ConfigurationException(
                $"Файл создан более новой версией программы (формат {file.Version}, " +
                $"поддерживается {3}). " +
                $"Обновите программу и повторите импорт.",
                $"Версия формата файла {file.Version} больше поддерживаемой {3}.");
        }

        if (file.Jobs.Count == 0)
        {
            throw new ConfigurationException(
                "В файле нет ни одного задания.",
                "Список jobs пуст.");
        }

        // An entry without a job rejects the whole file before later entries are checked.
        foreach (var entry in file.Jobs)
        {
            if (entry.Job is null)
            {
                throw new ConfigurationException(
                    "В файле есть пустая запись задания.",
                    "Элемент списка jobs не содержит объекта job.");
            }

            JobValidator.EnsureValid(entry.Job);
        }

        return file;
    }

    public static IReadOnlyList<JobImportPlanItem> BuildPlan(
        JobTransferFile file,
        IReadOnlyList<BackupJob> existingJobs)
    {
        // ToDictionary throws on duplicate Ids, so the existing jobs must have unique Ids.
        var byId = existingJobs.ToDictionary(j => j.Id);

        return file.Jobs.Select(entry =>
        {
            // The null-forgiving access relies on Parse having rejected entries without a job.
            var existing = byId.TryGetValue(entry.Job!.Id, out var found) ? found : null;

            // ReplacesExistingName is the name of the existing job with the same Id, or null when
            // there is none. HasPassword reflects only the main storage password.
            return new JobImportPlanItem
            {
                Job = entry.Job,
                HasPassword = !string.IsNullOrEmpty(entry.Password),
                ReplacesExistingName = existing?.Name
            };
        }).ToList();
    }
}
