using BackupManager.Application.Backup;
using BackupManager.Core.Errors;
using BackupManager.Core.Ipc;
using BackupManager.Core.Model;
using BackupManager.Application.Restore;
using Microsoft.Extensions.Logging;
using Serilog.Context;

namespace BackupManager.Service;

/// <summary>Запуск копирования и восстановления в фоне, их ход и отмена; список копий и их проверка.</summary>
public sealed partial class BackupManagerService
{
    /// <summary>
    /// Сразу отвечает, запущено ли копирование или почему нет; само копирование идёт в фоне,
    /// его ход виден в <see cref="GetActiveOperationsAsync"/>.
    /// </summary>
    public async Task<RunStartedResult> RunJobAsync(Guid jobId, CancellationToken cancellationToken)
    {
        // The checks run in this order, and the first refusal is returned. The background run
        // starts only after all of them pass.
        var job = await jobs.GetAsync(jobId, cancellationToken);
        if (job is null)
            return new RunStartedResult { Refusal = "Задание не найдено: возможно, его уже удалили." };
        if (!job.Enabled)
            return new RunStartedResult { Refusal = $"Задание «{job.Name}» отключено." };
        // This check happens before the start. If the coordinator still refuses later, that
        // refusal is only logged inside the background task and never reaches the caller.
        if (coordinator.IsRunning(job.Id))
            return new RunStartedResult { Refusal = $"Задание «{job.Name}» уже выполняется." };
        if (await coordinator.FindBlockAsync(job, cancellationToken) is { } block)
            return new RunStartedResult { ClientBlocked = true, Refusal = BackupCoordinator.DescribeBlock(block) };
        if (await coordinator.CheckLicenseAsync(job, cancellationToken) is { } licenseRefusal)
            return new RunStartedResult { LicenseRequired = true, Refusal = licenseRefusal };

        // The run id exists before the operation starts. It keys both the operation entry and the
        // log tag.
        var request = new BackupRunRequest();
        operations.Start(request.RunId, ActiveOperationKind.Backup, job.Name, async (operation, token) =>
        {
            // Every log line of this run carries the tag, which is how GetRunLogAsync finds them.
            using var _ = LogContext.PushProperty("RunTag", RunTag(request.RunId));
            var progress = new SyncProgress<BackupProgress>(p => operation.Report(Describe(p)));
            var started = await coordinator.RunAsync(job, request, progress, token);
            if (!started.Started)
                logger.LogWarning("Задание «{JobName}» не запущено: {Refusal} {Reason}", job.Name, started.Refusal, started.Reason);
        });
        return new RunStartedResult { Started = true };
    }

    public Task<IReadOnlyList<ActiveOperationInfo>> GetActiveOperationsAsync(CancellationToken cancellationToken) =>
        Task.FromResult(operations.Snapshot());

    public Task<bool> CancelAsync(Guid operationId, CancellationToken cancellationToken) =>
        Task.FromResult(operations.Cancel(operationId));

    /// <summary>
    /// Восстановление: копия с хранилища задания (по номеру хранилища, со всей цепочкой) или готовый архив на
    /// диске службы. Пароль архива — введённый или сохранённый в задании.
    /// </summary>
    public async Task<RunStartedResult> StartRestoreAsync(RestoreCommand command, CancellationToken cancellationToken)
    {
        // JobId is optional. A local archive restores without a job, and then only a typed archive
        // password is used.
        var job = command.JobId is { } jobId ? await jobs.GetAsync(jobId, cancellationToken) : null;
        StorageTarget? storage = null;
        IReadOnlyList<string> chain = [];
        // Only a remote copy needs the job, its storage and its chain. For a local archive,
        // Storage stays null.
        if (command.LocalArchivePath is null)
        {
            if (job is null)
                return new RunStartedResult { Refusal = "Задание копии не найдено: неизвестно, с какого хранилища её брать." };
            storage = StorageOf(job, command.StorageIndex);
            chain = await remoteBackups.GetRestoreChainAsync(storage, job, command.RemoteArchivePath ?? string.Empty, cancellationToken);
        }

        // A chain of a single archive is passed as empty, so the engine only receives chains of
        // two or more.
        var request = new RestoreRequest
        {
            Storage = storage!,
            RemoteArchivePath = command.RemoteArchivePath ?? string.Empty,
            LocalArchivePath = command.LocalArchivePath,
            ChainArchivePaths = chain.Count > 1 ? chain : [],
            DestinationPath = command.DestinationPath,
            Options = new RestoreOptions
            {
                VerifyArchive = command.VerifyArchive,
                Overwrite = command.Overwrite,
                KeepBoth = command.KeepBoth,
                PreserveTimestamps = command.PreserveTimestamps,
            },
            ExpectedSha256 = string.IsNullOrWhiteSpace(command.ExpectedSha256) ? null : command.ExpectedSha256,
            ArchivePassword = string.IsNullOrEmpty(command.ArchivePassword) ? await ArchivePasswordAsync(job, cancellationToken) : command.ArchivePassword,
            JobId = job?.Id,
            Databases = command.RestoreDatabases && job?.Database is { } database
                ? new DatabaseRestoreRequest(database, command.ReplaceExistingDatabases, null) { TargetName = command.DatabaseTargetName }
                : null,
        };

        // The registry may refuse this restore. The refusal is returned before any background work
        // starts.
        if (!restores.TryStart(request.RestoreId, out var refusal))
            return new RunStartedResult { Refusal = refusal };

        var title = "Восстановление " + Path.GetFileName(command.LocalArchivePath ?? request.RemoteArchivePath);
        operations.Start(request.RestoreId, ActiveOperationKind.Restore, title, async (operation, token) =>
        {
            try
            {
                var progress = new SyncProgress<RestoreProgress>(p => operation.Report(Describe(p)));
                var result = await restoreEngine.RestoreAsync(request, progress, token);
                logger.LogInformation("Восстановление {RestoreId} завершено: {Status}", request.RestoreId, result.Status);
            }
            finally
            {
                // Complete runs in finally, so a failed or cancelled restore still frees its place
                // in the registry.
                restores.Complete(request.RestoreId);
            }
        });
        return new RunStartedResult { Started = true };
    }

    /// <summary>Копии на хранилище задания; без задания — копии всех заданий на их основных хранилищах.</summary>
    public async Task<IReadOnlyList<RemoteBackupSummary>> ListRemoteBackupsAsync(Guid? jobId, int storageIndex, CancellationToken cancellationToken)
    {
        IReadOnlyList<RemoteBackupInfo> found;
        if (jobId is { } id)
        {
            var job = await RequireJobAsync(id, cancellationToken);
            found = await remoteBackups.ListAsync(StorageOf(job, storageIndex), job, cancellationToken);
        }
        else
        {
            var all = new List<RemoteBackupInfo>();
            // Without a job, jobs are grouped by their main Storage value. Each group is listed
            // once for all its jobs.
            foreach (var group in (await jobs.GetAllAsync(cancellationToken)).GroupBy(j => j.Storage))
                all.AddRange(await remoteBackups.ListAsync(group.Key, group.ToList(), cancellationToken));
            found = all;
        }

        return found.Select(b => new RemoteBackupSummary
        {
            JobId = b.JobId,
            FileName = b.FileName,
            RemotePath = b.RemotePath,
            Sha256 = b.Sha256 ?? string.Empty,
            ItemName = b.ItemName,
            CreatedAt = b.CreatedAt,
        }).ToList();
    }

    public async Task<StorageCheckResult> VerifyBackupAsync(Guid jobId, string remoteArchivePath, string expectedSha256,
        bool fullVerification, int storageIndex, CancellationToken cancellationToken)
    {
        var job = await RequireJobAsync(jobId, cancellationToken);
        // A blank expected hash is passed as null.
        var result = await verifier.VerifyAsync(StorageOf(job, storageIndex), remoteArchivePath,
            string.IsNullOrWhiteSpace(expectedSha256) ? null : expectedSha256, fullVerification, cancellationToken,
            await ArchivePasswordAsync(job, cancellationToken));
        return new StorageCheckResult { Success = result.Success, Summary = result.Summary, Steps = result.Steps };
    }

    private async Task<string?> ArchivePasswordAsync(BackupJob? job, CancellationToken cancellationToken) =>
        job?.ArchivePasswordSecretId is { Length: > 0 } secretId ? await secrets.GetAsync(secretId, cancellationToken) : null;

    /// <summary>Хранилище задания по номеру: 0 — основное, дальше — дополнительные.</summary>
    private static StorageTarget StorageOf(BackupJob job, int index) =>
        index >= 0 && index < job.AllStorages.Count
            ? job.AllStorages[index]
            : throw new ConfigurationException($"У задания «{job.Name}» нет хранилища № {index + 1}.",
                $"Номер хранилища {index} вне 0..{job.AllStorages.Count - 1}.");

    /// <summary>
    /// Fraction is capped at 1 and is null while the total is 0. For example, 150 of 100 bytes
    /// gives 1.
    /// </summary>
    private static ActiveOperationInfo Describe(BackupProgress p) => new()
    {
        PhaseText = PhaseText(p.Phase) + (p.Storage is { Length: > 0 } storage ? $" ({storage})" : string.Empty),
        Fraction = p.TotalBytes > 0 ? Math.Min(1d, (double)p.BytesProcessed / p.TotalBytes) : null,
        BytesProcessed = p.BytesProcessed,
        TotalBytes = p.TotalBytes,
        FilesProcessed = p.FilesProcessed,
        TotalFiles = p.TotalFiles,
        BytesPerSecond = p.BytesPerSecond,
        Eta = p.Eta,
        Attempt = p.Attempt,
        CurrentFile = p.CurrentFile,
    };

    private static ActiveOperationInfo Describe(RestoreProgress p) => new()
    {
        PhaseText = p.Phase switch
        {
            RestorePhase.Preparing => "Подготовка",
            RestorePhase.Downloading => "Загрузка копии с хранилища",
            RestorePhase.ValidatingArchive => "Проверка архива",
            RestorePhase.ReadingMetadata => "Чтение сведений о копии",
            RestorePhase.Extracting => "Восстановление файлов",
            RestorePhase.RestoringDatabases => "Восстановление баз данных",
            RestorePhase.CleaningUp => "Уборка временных файлов",
            _ => "Завершение",
        },
        Fraction = p.TotalBytes > 0 ? Math.Min(1d, (double)p.BytesProcessed / p.TotalBytes) : null,
        BytesProcessed = p.BytesProcessed,
        TotalBytes = p.TotalBytes,
        FilesProcessed = p.FilesProcessed,
        TotalFiles = p.TotalFiles,
        BytesPerSecond = p.BytesPerSecond,
        Eta = p.Eta,
        CurrentFile = p.CurrentFile,
    };

    private static string PhaseText(BackupPhase phase) => phase switch
    {
        BackupPhase.Preparing => "Подготовка",
        BackupPhase.DumpingDatabases => "Выгрузка баз данных",
        BackupPhase.Scanning => "Поиск файлов",
        BackupPhase.CreatingArchive => "Создание архива",
        BackupPhase.VerifyingArchive => "Проверка архива",
        BackupPhase.ConnectingToStorage => "Подключение к хранилищу",
        BackupPhase.UploadingArchive => "Передача архива на хранилище",
        BackupPhase.VerifyingRemoteArchive => "Проверка копии на хранилище",
        BackupPhase.PublishingArchive => "Публикация копии",
        BackupPhase.ApplyingRetention => "Удаление старых копий",
        _ => "Завершение",
    };

    /// <summary>Ход сообщается сразу в потоке движка, без очереди в пул.</summary>
    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
