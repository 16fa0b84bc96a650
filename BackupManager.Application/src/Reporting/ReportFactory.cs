/*
 * Builds a backup report from a finished run and its job. The run supplies the outcome, sizes and
 * errors, while the job supplies the client, identifiers and schedule. The caller passes the
 * machine name, app version and creation time, so the factory reads no clock or environment
 * itself. The storage line is host:port when the job has one destination; otherwise it lists the
 * run's destinations, falling back to every destination of the job.
 */
using System;
using System.Linq;
using BackupManager.Application.Scheduling;
using BackupManager.Core.Model;

namespace BackupManager.Application.Reporting;

public static class ReportFactory
{
    public static BackupReport FromBackupRun(
        BackupJob job,
        BackupRunResultView run,
        string machineName,
        string appVersion,
        DateTimeOffset createdAtUtc)
    {
        return new BackupReport
        {
            ReportId = Guid.NewGuid(),
            CreatedAtUtc = createdAtUtc,
            Kind = ReportKind.Backup,
            ClientName = job.ClientName,
            MachineName = machineName,
            AppVersion = appVersion,

            JobId = job.Id,
            JobName = job.Name,
            RunId = run.RunId,
            BackupId = run.BackupId,
            StartedAtUtc = run.StartedAtUtc,
            CompletedAtUtc = run.CompletedAtUtc,
            Status = run.Status,

            BackupType = run.BackupType,
            FileCount = run.FileCount,
            TotalBytes = run.TotalBytes,
            ArchiveSizeBytes = run.ArchiveSizeBytes,

            ArchiveFileName = run.ArchiveFileName,
            RemotePath = run.RemotePath,
            ArchiveSha256 = run.ArchiveSha256,
            BackupsKept = run.BackupsKept,
            StoredBytes = run.StoredBytes,

            AttemptsMade = run.AttemptsMade,
            ErrorCategory = run.ErrorCategory,
            ErrorMessage = run.ErrorMessage,
            TechnicalDetails = run.TechnicalDetails,
            Warnings = run.Warnings,

            StorageHost = DescribeStorages(job, run),
            ExpectedInterval = ScheduleCalculator.GetExpectedInterval(job.Schedule)
        };
    }

    /// <summary>
    /// Returns one display string describing where the backup went.
    /// </summary>
    private static string DescribeStorages(BackupJob job, BackupRunResultView run)
    {
        if (job.AdditionalStorages.Count == 0)
        {
            // With one destination, the result is host and port only: host "nas" and port 22 give
            // "nas:22".
            return $"{job.Storage.Host}:{job.Storage.Port}";
        }

        // В отчёт уходят хранилища, куда запуск фактически сложил копию; если их нет — все назначения задачи.
        var destinations = run.Storages.Count > 0
            ? run.Storages
            : job.AllStorages.Select(storage => storage.Describe()).ToList();

        // Two destinations, "a" and "b", give "a, b"; order follows the run's list or the job's
        // AllStorages.
        return string.Join(", ", destinations);
    }
}
