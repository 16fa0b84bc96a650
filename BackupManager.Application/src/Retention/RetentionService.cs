using BackupManager.Application.Storage;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Errors;
using BackupManager.Core.Model;
using BackupManager.Core.Naming;
using BackupManager.Core.Storage;
using Microsoft.Extensions.Logging;

namespace BackupManager.Application.Retention;

/// <summary>Применение политики хранения копий задания к облачному хранилищу.</summary>
public sealed class RetentionService : IRetentionService
{
    private readonly IStorageProviderFactory _storageFactory;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<RetentionService> _logger;
    private readonly IJobRepository? _jobs;
    private readonly ObservedCapacityStore? _observed;

    public RetentionService(
        IStorageProviderFactory storageFactory,
        TimeProvider timeProvider,
        ILogger<RetentionService> logger,
        IJobRepository? jobs = null,
        ObservedCapacityStore? observed = null)
    {
        _storageFactory = storageFactory;
        _timeProvider = timeProvider;
        _logger = logger;
        _jobs = jobs;
        _observed = observed;
    }

    public async Task<RetentionResult> ApplyAsync(
        BackupJob job,
        CancellationToken cancellationToken,
        string? justCreated = null)
    {
        // The limit is checked before any connection is opened. A value below 1 fails the job
        // instead of letting cleanup delete every copy.
        if (job.Retention.KeepLastCount < 1)
        {
            throw new ConfigurationException(
                $"В задании «{job.Name}» число хранимых копий должно быть не меньше 1.",
                $"Задание {job.Id}: Retention.KeepLastCount = {job.Retention.KeepLastCount}.");
        }

        await using var provider = await _storageFactory.CreateAsync(job.Storage, cancellationToken)
            .ConfigureAwait(false);
        var listing = await JobArchiveCatalog
            .ListAsync(provider, job, _logger, cancellationToken).ConfigureAwait(false);

        // The listing was taken before cleanup, so copies deleted in it are subtracted from the
        // bytes in use by full path.
        var deleted = new HashSet<string>(StringComparer.Ordinal);
        var outcome = await ApplyCoreAsync(job, provider, listing, cancellationToken, justCreated)
            .ConfigureAwait(false);
        deleted.UnionWith(outcome.Deleted);

        var ourBytes = listing.Owned
            .Where(x => !deleted.Contains(x.File.FullPath))
            .Sum(x => x.File.SizeBytes);
        // Partial uploads count toward the space in use whatever their age.
        ourBytes += listing.OwnUploads.Sum(u => u.SizeBytes);

        // Объём хранилища — справка, и только. Сервер, который его не сообщает, не должен ронять задание уже после копирования и после хранения.
        StorageCapacity? capacity = null;
        // A failure here is logged at information level and leaves capacity null. Cancellation is
        // not caught.
        try
        {
            capacity = await provider.GetCapacityAsync(job.Storage.RemoteRootPath, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _logger.LogInformation("Объём хранилища {Host} не получен: {Message}", job.Storage.Host, error.Message);
        }

        // Сервер может не прокидывать SZOS_* (SFTP-песочница QNAP — да): объём с его стороны тогда «нет данных», и отчёт выходил бы без объёма, хотя NAS он знает. Объём NAS — данные вида «накоплено»: достаточно любой другой задачи, которой он удаётся — и резерв не возвращается в экран, где его нет.
        capacity ??= await CapacityFromNeighboursAsync(job, cancellationToken).ConfigureAwait(false);

        // Маркер — паспорт FTP-диска: 2 байта по FTP из уже открытой сессии. Читается всегда, не только когда объём не нашёлся на сервере: объём по диску и по песочнице может не совпадать, а сравнению важен факт «тот ли это диск».
        var storageId = await StorageMarkerResolver
            .ResolveAsync(_storageFactory, job.Storage, _logger, cancellationToken, capacity).ConfigureAwait(false);

        return outcome with
        {
            OursBytes = ourBytes,
            Capacity = capacity,
            StorageId = storageId,
        };
    }

    /// <summary>Объём того же диска, взятый у соседей по NAS: сетевая папка другого задания, а иначе — сеанс пользователя Windows (<see cref="ObservedCapacityStore"/>). Сначала смотрится SMB: это действующие данные опроса, а не наблюдение, которое что-то устарело задолго до задания; <c>null</c> — сосед на этом NAS неизвестен, и верить чужому NAS вне прежнего ручательства длины не на чем.</summary>
    private async Task<StorageCapacity?> CapacityFromNeighboursAsync(BackupJob job, CancellationToken cancellationToken)
    {
        // Neighbours are searched only for FTP and FTPS storage. Other kinds give no capacity.
        if (job.Storage.Kind is not (StorageKind.Ftp or StorageKind.Ftps))
        {
            return null;
        }

        var host = job.Storage.Host.Trim();

        if (_jobs is not null)
        {
            // The prefix matches UNC share paths on the same host name, compared
            // case-insensitively after trimming.
            var prefix = $@"\\{host}\";
            IReadOnlyList<BackupJob> jobs;
            try
            {
                jobs = await _jobs.GetAllAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                _logger.LogWarning(error, "Объём FTP {Host}: список заданий для поиска сетевой папки на том же NAS не прочитан", host);
                // If the job list cannot be read, the share lookup is skipped and the observed
                // store is still tried.
                jobs = Array.Empty<BackupJob>();
            }

            var shares = jobs
                .SelectMany(j => j.AllStorages)
                .Where(s => s.Kind == StorageKind.NetworkShare && s.Host.Trim().StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .GroupBy(s => s.Host.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First());

            foreach (var share in shares)
            {
                try
                {
                    await using var provider = await _storageFactory.CreateAsync(share, cancellationToken).ConfigureAwait(false);
                    var capacity = await provider.GetCapacityAsync(share.RemoteRootPath, cancellationToken).ConfigureAwait(false);
                    // A missing or zero total does not count as an answer, and the next share is
                    // tried.
                    if (capacity?.TotalBytes is > 0)
                    {
                        _logger.LogInformation(
                            "Объём FTP {Host} взят у сетевой папки {Share} другого задания", host, share.Host);
                        // The source is marked so the report shows where the capacity figure came
                        // from.
                        return capacity with { Source = "smb-job" };
                    }
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    _logger.LogInformation(
                        "Объём FTP {Host} через сетевую папку {Share} не получен: {Message}",
                        host, share.Host, error.Message);
                }
            }
        }

        // The observed store is consulted only when no share gave a positive total, or when no job
        // repository is available.
        var observed = _observed?.TryGet(host, _timeProvider.GetUtcNow());
        if (observed is not null)
        {
            _logger.LogInformation("Объём FTP {Host} взят из сеанса пользователя Windows (окно программы)", host);
            return observed;
        }

        return null;
    }

    private async Task<RetentionResult> ApplyCoreAsync(
        BackupJob job,
        IStorageProvider provider,
        JobArchiveListing listing,
        CancellationToken cancellationToken,
        string? justCreated)
    {
        // The value is at least 1, because ApplyAsync rejects anything lower.
        var keep = job.Retention.KeepLastCount;

        // Копия, которая только что создана, обязана оказаться в хранимом: иначе она считала бы себя чужой, «залежавшейся», и подлежала бы удалению.
        var createdItem = justCreated is not null && ArchiveNaming.TryParse(justCreated, out var just)
            ? just.ItemName : null;
        var ordered = listing.Owned
            .Where(x => string.Equals(x.Parsed.ItemName, createdItem, StringComparison.Ordinal))
            .OrderByDescending(x => string.Equals(x.File.Name, justCreated, StringComparison.Ordinal) && x.Location.Origin == JobArchiveOrigin.Root)
            .ThenByDescending(x => x.Parsed.LocalTimestamp)
            .ThenByDescending(x => x.File.Name, StringComparer.Ordinal)
            .ToList();

        if (ordered.Count <= keep)
        {
            _logger.LogInformation(
                "Очистка старых копий задания «{JobName}»: копий {Count}, лимит {Keep} — удалять нечего",
                job.Name, ordered.Count, keep);
            // Reaching or falling below the limit returns without touching storage or reading any
            // metadata.
            return new RetentionResult { Kept = ordered.Count, KeptBytes = ordered.Sum(b => b.File.SizeBytes) };
        }

        // Полный бэкап — начало своей цепочки: цепочка не разрывается. FTP-примечания стоят на всех копиях задания, свои и чужие, поэтому цепочка определяется не только по обладанию.
        var keepCount = job.Type == BackupType.Full
            ? keep
            : KeepCurrentChain(ordered.Select(b => b.Parsed.Type).ToList(), job, keep);

        // Only a non-full job can change the count, and only upward or to the full list length.
        if (keepCount != keep)
        {
            _logger.LogInformation(
                "Очистка старых копий задания «{JobName}»: оставлено {Count} копий вместо {Keep} — цепочки хранятся целиком, прежняя удаляется, когда новая наберёт нужное число копий",
                job.Name, keepCount, keep);
        }

        // The chain rule can raise the count to cover every copy, and then nothing is deleted.
        if (ordered.Count <= keepCount)
        {
            return new RetentionResult { Kept = ordered.Count, KeptBytes = ordered.Sum(b => b.File.SizeBytes) };
        }

        // The list is newest first, so skipping keepCount leaves only the oldest copies as
        // candidates.
        var obsolete = ordered.Skip(keepCount).ToList();
        var deleted = new List<string>();
        var deletedPaths = new HashSet<string>(StringComparer.Ordinal);
        var warnings = new List<string>();

        // Перед удалением каждое очищаемое имя сверяется с его метаданными: имя задания скомпоновано из имени и идентификатора, идентификатор переживает переименование, и вторая копия задания под прежним именем получила бы ту же метку. Чужую копию не удаляет даже «Удалить всех».
        if (!await VerifyVictimsAsync(provider, job, obsolete, warnings, cancellationToken).ConfigureAwait(false))
        {
            // A stopped cleanup reports every copy as kept, along with the warning that explains
            // why.
            return new RetentionResult { Kept = ordered.Count, KeptBytes = ordered.Sum(b => b.File.SizeBytes), Warnings = warnings };
        }

        foreach (var victim in obsolete)
        {
            // Cancellation is checked between deletions. A copy already removed stays removed,
            // together with its metadata.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // Очистка удаляет только внутри облачного корня, и каждый путь из листинга сверяется с ним перед удалением: корень — он же собственность установки на FTP-сервере, и выйти за него значит стереть чужое, как до «Удалить всех».
                var fullPath = RemotePath.EnsureInside(job.Storage.RemoteRootPath, victim.File.FullPath, "очистка старых копий");
                await provider.DeleteFileAsync(fullPath, cancellationToken).ConfigureAwait(false);
                deleted.Add(victim.File.Name);
                // Full paths are tracked separately from names because copies in different job
                // directories can share a file name. KeptBytes uses the paths.
                deletedPaths.Add(victim.File.FullPath);

                // Метаданные — отдельный файл того же жизненного цикла: иначе хранилище копило бы файлы, которых больше нет.
                await TryDeleteSidecarAsync(provider, job, victim.File.Name, victim.Location.Directory, warnings, cancellationToken)
                    .ConfigureAwait(false);

                _logger.LogInformation(
                    "Очистка старых копий задания «{JobName}»: удалена копия {FileName}", job.Name, victim.File.Name);
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates. Any other failure becomes a warning, and the loop goes
                // on to the next copy.
                throw;
            }
            catch (Exception error)
            {
                // Application exceptions carry a message meant for the user. Other exceptions show
                // their type name and text.
                var message = error is BackupManagerException bm ? bm.UserMessage : $"{error.GetType().Name}: {error.Message}";
                warnings.Add($"Не удалось удалить старую копию «{victim.File.Name}»: {message}");
                _logger.LogError(error, "Не удалось удалить старую копию {FileName} задания «{JobName}»", victim.File.Name, job.Name);
            }
        }

        return new RetentionResult
        {
            Kept = ordered.Count - deleted.Count,
            KeptBytes = ordered.Where(b => !deletedPaths.Contains(b.File.FullPath)).Sum(b => b.File.SizeBytes),
            Deleted = [.. deletedPaths],
            Warnings = warnings,
        };
    }

    /// <summary>Удаляет незавершённые загрузки старше <paramref name="olderThan"/>. Возвращает число удалённых.</summary>
    public Task<int> CleanupStaleUploadsAsync(BackupJob job, CancellationToken cancellationToken) =>
        CleanupStaleUploadsAsync(job, job.Retention.StaleUploadAge, cancellationToken);

    public async Task<int> CleanupStaleUploadsAsync(BackupJob job, TimeSpan olderThan, CancellationToken cancellationToken)
    {
        await using var provider = await _storageFactory.CreateAsync(job.Storage, cancellationToken)
            .ConfigureAwait(false);
        var listing = await JobArchiveCatalog
            .ListAsync(provider, job, _logger, cancellationToken).ConfigureAwait(false);

        // У FTP нет «дата создания», только дата последнего изменения — по ней и оценивается возраст. Файл, свой по имени и по маркеру: то, что прервалось по ходу загрузки. Файл с дельта-правилом — это сама копия, которую загружают не целиком: по нему возраст и размер не мерить.
        var now = _timeProvider.GetUtcNow();
        var removed = 0;
        foreach (var file in listing.OwnUploads)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A file without a modification date is never deleted here. It is only logged.
            if (file.ModifiedUtc is null)
            {
                // Дата пуста — не повод делать файл бессмертным: он занимает место и оценивается задавшим вопрос. Таких файлов нет ни у одной программы, что сам себя удаляет — ни у FileZilla-сервера, ни у CrushFTP, которых безопасность FTP и есть дело.
                _logger.LogWarning("Незавершённая загрузка {FileName} не удалена: сервер не сообщил дату изменения", file.Name);
                continue;
            }

            var age = now - file.ModifiedUtc.Value;
            // A file exactly as old as the limit is removed.
            if (age < olderThan)
            {
                continue;
            }

            try
            {
                // Путь берётся из листинга: каталоги задания под корнем не плоские — их столько, сколько ресурсов.
                var fullPath = RemotePath.EnsureInside(job.Storage.RemoteRootPath, file.FullPath, "очистка незавершённых загрузок");
                // One failed deletion is logged and does not stop the rest. The count includes
                // only files actually removed.
                await provider.DeleteFileAsync(fullPath, cancellationToken).ConfigureAwait(false);
                removed++;
                _logger.LogInformation("Удалена незавершённая загрузка {FileName} возрастом {Age}", file.Name, age);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception error)
            {
                _logger.LogWarning(error, "Не удалось удалить незавершённую загрузку {FileName}", file.Name);
            }
        }

        return removed;
    }

    /// <summary>Сколько копий оставлять, когда хранится больше <paramref name="keep"/>. Список — новые копии первыми. Цепочки хранятся целиком: неполная цепочка бесполезна для восстановления.</summary>
    private int KeepCurrentChain(IReadOnlyList<BackupType> types, BackupJob job, int keep)
    {
        // The types run newest first, and the result is the index of the first full backup that
        // covers the limit, plus one. For example, with [Inc, Inc, Full, Inc, Full] and keep 2,
        // the full backup at index 2 gives 3 copies kept. With keep 4 the first full backup gives
        // only 3, so the next one at index 4 gives 5.
        for (var i = 0; i < types.Count; i++)
        {
            if (types[i] != BackupType.Full)
            {
                continue;
            }

            var chainLength = i + 1;
            if (chainLength >= keep)
            {
                if (chainLength > keep)
                {
                    _logger.LogInformation(
                        "Очистка старых копий задания «{JobName}»: хранится {Count} копий при настроенных {Keep} — цепочки хранятся целиком, иначе их не восстановить",
                        job.Name, chainLength, keep);
                }

                return chainLength;
            }
        }

        // Текущая цепочка ещё не набрала лимит: пока её не начнут замещать свежие копии, хранить прежнюю нужно — иначе после циклической полной копии и сбоя на её хвосте FTP опустел бы, а не хранил копий задания.
        _logger.LogInformation(
            "Очистка старых копий задания «{JobName}»: копий {Count} при настроенных {Keep}, прежняя цепочка нужна, пока новая не наберёт столько же — ни одна копия не удаляется",
            job.Name, types.Count, keep);
        // Returning the whole count means the caller finds nothing to delete.
        return types.Count;
    }

    /// <summary>Сверяет метаданные каждой очищаемой копии с этим заданием. Сверки нет у копии без примечания: ей — только «Удалить всех», обозначенный явно. Возвращает: <c>false</c> — очистка остановлена целиком, пришла копия другого задания под имя этого; среди нечитаемых копий этой ошибки быть не может.</summary>
    private async Task<bool> VerifyVictimsAsync(
        IStorageProvider provider,
        BackupJob job,
        List<JobArchive> obsolete,
        ICollection<string> warnings,
        CancellationToken cancellationToken)
    {
        // The loop walks a snapshot because unreadable copies are removed from the obsolete list
        // inside it.
        foreach (var victim in obsolete.ToList())
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Only copies claimed by the name tag alone are checked against their metadata. Copies
            // with any other proof pass through unchecked.
            if (victim.Proof != OwnershipProof.NameTag)
            {
                continue;
            }

            var sidecar = await RemoteSidecar
                .ReadAsync(provider, victim.Location.Directory, victim.File.Name, cancellationToken)
                .ConfigureAwait(false);

            // A single copy whose metadata names another job stops the whole cleanup. This runs
            // before the delete loop, so at that point nothing has been deleted yet.
            if (sidecar.State == SidecarState.Read && sidecar.Metadata!.JobId != job.Id)
            {
                warnings.Add(
                    $"Очистка старых копий остановлена: у копии «{victim.File.Name}» метка этого задания, " +
                    $"а в её метаданных другое задание ({sidecar.Metadata.JobName}, {sidecar.Metadata.JobId}). " +
                    "Ни одна копия не удалена.");
                _logger.LogError(
                    "Очистка старых копий задания «{JobName}» ({JobId}) остановлена: копия {Path} с меткой задания принадлежит по метаданным заданию «{OtherName}» ({OtherId}). Ни одна копия не удалена",
                    job.Name, job.Id, victim.File.FullPath, sidecar.Metadata.JobName, sidecar.Metadata.JobId);
                return false;
            }

            // A copy whose metadata cannot be read is kept and reported, and the rest of the
            // cleanup goes on without it.
            if (sidecar.State == SidecarState.Unreadable)
            {
                obsolete.Remove(victim);
                warnings.Add($"Старая копия «{victim.File.Name}» не удалена: {sidecar.Problem}.");
                _logger.LogWarning(
                    "Старая копия {Path} задания «{JobName}» не удалена: {Problem}",
                    victim.File.FullPath, job.Name, sidecar.Problem);
            }
        }

        return true;
    }

    private async Task TryDeleteSidecarAsync(
        IStorageProvider provider,
        BackupJob job,
        string archiveFileName,
        string jobDirectory,
        ICollection<string> warnings,
        CancellationToken cancellationToken)
    {
        var sidecarPath = RemotePath.Combine(jobDirectory, ArchiveNaming.BuildSidecarFileName(archiveFileName));
        try
        {
            // A missing metadata file is not an error and adds no warning.
            if (await provider.GetFileInfoAsync(sidecarPath, cancellationToken).ConfigureAwait(false) is null)
            {
                return;
            }

            // The metadata path also goes through the root check before it is deleted.
            var fullPath = RemotePath.EnsureInside(job.Storage.RemoteRootPath, sidecarPath, "очистка метаданных копии");
            await provider.DeleteFileAsync(fullPath, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception error)
        {
            // A metadata failure only adds a warning, since the copy itself is already gone.
            warnings.Add($"Не удалось удалить файл метаданных «{RemotePath.GetFileName(sidecarPath)}»: {error.Message}");
        }
    }
}
