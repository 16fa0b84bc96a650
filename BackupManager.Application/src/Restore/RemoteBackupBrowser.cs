/*
 * Lists backup archives on remote storage for a restore and builds the ordered list of archives
 * needed to restore one of them. Listing either goes through a job's archive catalog or, with no
 * job, scans the storage root and the directories the provider returns for it. Each archive is
 * described by sidecar metadata when it can be read, with fields parsed from the file name filling
 * the gaps, and every list is sorted newest first. GetRestoreChainAsync uses that listing to check
 * that the selected archive's chain starts with a full copy and has no missing link indexes. The
 * overloads that take a target open their own provider and dispose of it; the overload that takes
 * a provider leaves disposal to its caller.
 */
using BackupManager.Core.Abstractions;
using BackupManager.Core.Errors;
using BackupManager.Core.Model;
using BackupManager.Core.Naming;
using BackupManager.Core.Storage;
using BackupManager.Application.Storage;
using Microsoft.Extensions.Logging;

namespace BackupManager.Application.Restore;

/// <summary>
/// Обозреватель удалённого хранилища для операции «Восстановить».
/// </summary>
public sealed class RemoteBackupBrowser
{
    private readonly IStorageProviderFactory _storageFactory;
    private readonly ILogger<RemoteBackupBrowser> _logger;

    public RemoteBackupBrowser(IStorageProviderFactory storageFactory, ILogger<RemoteBackupBrowser> logger)
    {
        _storageFactory = storageFactory;
        _logger = logger;
    }

    /// <summary>Копии одной работы (или всего хранилища, если работа не задана).</summary>
    public async Task<IReadOnlyList<RemoteBackupInfo>> ListAsync(
        StorageTarget target,
        BackupJob? job,
        CancellationToken cancellationToken)
    {
        // The inner listing is awaited inside this method, so the provider is disposed only after
        // listing has finished.
        await using var provider = await _storageFactory.CreateAsync(target, cancellationToken);
        return await ListAsync(provider, target, job, cancellationToken);
    }

    /// <summary>
    /// Архивы, нужные для восстановления выбранной копии: полная копия и все звенья её цепочки
    /// до выбранной включительно, по порядку.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetRestoreChainAsync(
        StorageTarget target,
        BackupJob? job,
        string remoteArchivePath,
        CancellationToken cancellationToken)
    {
        var backups = await ListAsync(target, job, cancellationToken);

        // A path that is missing from the listing comes back alone and unchecked, just as a full
        // copy does, because a full copy needs no other archive.
        var selected = backups.FirstOrDefault(
            b => string.Equals(b.RemotePath, remoteArchivePath, StringComparison.Ordinal));
        if (selected is null || selected.BackupType == BackupType.Full)
            return [remoteArchivePath];

        // An incremental or differential copy can only be linked to its full copy through ChainId,
        // so a copy without it is refused.
        var chainId = selected.Metadata?.ChainId;
        if (chainId is null)
        {
            throw new ConfigurationException(
                $"Копия «{selected.FileName}» создана как {DescribeType(selected.BackupType)}, " +
                "но в ней не записано, на какую полную копию она опирается. Восстановите полную копию, а затем эту.",
                "В метаданных «" + selected.FileName + "» нет ChainId.",
                null);
        }

        // A missing ChainIndex counts as 0, the position a full copy holds.
        var selectedIndex = selected.Metadata?.ChainIndex ?? 0;

        // Keeps links of the same chain that are no later than the selected one, both by index and
        // by creation time, then orders them by index with time breaking ties. The selected
        // archive itself always passes these filters.
        var chain = backups
            .Where(b => b.Metadata?.ChainId == chainId)
            .Where(b => (b.Metadata?.ChainIndex ?? 0) <= selectedIndex)
            .Where(b => b.CreatedAt <= selected.CreatedAt)
            .OrderBy(b => b.Metadata?.ChainIndex ?? 0)
            .ThenBy(b => b.CreatedAt)
            .ToList();

        // Index 0 must be the full copy. If the full archive was deleted, the first link found is
        // an incremental one and the restore is refused.
        if (chain.Count == 0 || chain[0].BackupType != BackupType.Full)
        {
            throw new ConfigurationException(
                $"Полная копия, на которой основана «{selected.FileName}», на хранилище не найдена " +
                $"(ожидался файл «{selected.Metadata?.BaseArchiveFileName}»). Восстановить эту копию нельзя.",
                $"Цепочка {chainId}: найдено копий {chain.Count}, первая — {(chain.Count > 0 ? chain[0].FileName : "нет")}.",
                null);
        }

        // Walks the sorted indexes and records every number that was skipped. Example: found 0, 1,
        // 3 with 3 selected: 0 sets expected to 1, 1 sets it to 2, and 3 adds 2 to missing and
        // sets it to 4. Two links with the same index pass this check, and both stay in the chain.
        var missing = new List<int>();
        var expected = 0;
        foreach (var link in chain)
        {
            var index = link.Metadata?.ChainIndex ?? 0;
            for (; expected < index; expected++)
                missing.Add(expected);
            expected = index + 1;
        }

        for (; expected <= selectedIndex; expected++)
            missing.Add(expected);

        if (missing.Count > 0)
        {
            throw new ConfigurationException(
                $"Цепочку копии «{selected.FileName}» восстановить нельзя: на хранилище нет {missing.Count} промежуточных копий. Возьмите более раннюю копию — ту, " +
                "до которой цепочка не прерывается.",
                $"Цепочка {chainId}: нет звеньев с номерами {string.Join(", ", missing)}; " +
                $"найдены {string.Join(", ", chain.Select(c => c.Metadata?.ChainIndex ?? 0))}.",
                null);
        }

        _logger.LogInformation(
            "Для восстановления «{Archive}» собрана цепочка из {Count} копий: {Files}",
            selected.FileName, chain.Count, string.Join(", ", chain.Select(c => c.FileName)));

        // Paths are returned in chain order, with the full copy first, which is the order in which
        // they must be applied.
        return chain.Select(c => c.RemotePath).ToList();
    }

    /// <summary>
    /// Any value other than the two named types is described as full.
    /// </summary>
    private static string DescribeType(BackupType type)
    {
        return type switch
        {
            BackupType.Incremental => "добавочная",
            BackupType.Differential => "разностная",
            _ => "полная",
        };
    }

    /// <summary>Копии на хранилище: для работы — по её каталогу архивов,
    /// без работы — в корне и его подпапках.</summary>
    public async Task<IReadOnlyList<RemoteBackupInfo>> ListAsync(
        IStorageProvider provider,
        StorageTarget target,
        BackupJob? job,
        CancellationToken cancellationToken)
    {
        // The root is normalized here so that TryParseJobIdFromDirectory can compare normalized
        // directory paths with it by plain equality.
        var root = RemotePath.Normalize(target.RemoteRootPath);

        if (job is not null)
            return await ListForJobAsync(provider, job, cancellationToken);

        // The root is scanned together with its subdirectories. Distinct stops the root from being
        // read twice if the provider also returns it.
        var directories = new List<string> { root };
        directories.AddRange(await provider.ListDirectoriesAsync(root, cancellationToken));

        var result = new List<RemoteBackupInfo>();
        foreach (var directory in directories.Distinct(StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Skips files still being uploaded, sidecar files and names that ArchiveNaming cannot
            // parse. This is why the later TryParse call always succeeds and is used only to get
            // the parsed parts.
            var files = (await provider.ListFilesAsync(directory, cancellationToken))
                .Where(f => !ArchiveNaming.IsUploadingFile(f.Name))
                .Where(f => !ArchiveNaming.IsSidecarFile(f.Name))
                .Where(f => ArchiveNaming.TryParse(f.Name, out _))
                .ToList();

            foreach (var file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();

                ArchiveNaming.TryParse(file.Name, out var parsed);

                var metadata = await TryReadSidecarAsync(provider, directory, file.Name, cancellationToken);

                // Sidecar values come first, and values from the name are used otherwise. The
                // name's timestamp is turned into UTC through DateTimeOffset, which treats a
                // non-UTC DateTime as machine-local: 10:00 on a machine at +03:00 becomes 07:00
                // UTC. JobId falls back to a GUID-named subdirectory.
                result.Add(new RemoteBackupInfo
                {
                    FileName = file.Name,
                    RemotePath = file.FullPath,
                    SizeBytes = file.SizeBytes,
                    ModifiedUtc = file.ModifiedUtc,
                    CreatedAt = metadata?.CreatedAtUtc
                                ?? new DateTimeOffset(parsed.LocalTimestamp).ToOffset(TimeSpan.Zero),
                    BackupType = metadata?.BackupType ?? parsed.Type,
                    JobName = metadata?.JobName ?? parsed.JobName,
                    JobId = metadata?.JobId ?? TryParseJobIdFromDirectory(directory, root),
                    BackupId = metadata?.BackupId,
                    Sha256 = metadata?.ArchiveSha256,
                    FileCount = metadata?.FileCount,
                    HasMetadata = metadata is not null,
                    Metadata = metadata,
                    ItemName = metadata?.ItemName ?? parsed.ItemName,
                });
            }
        }

        // Newest first. Archives with the same creation time are ordered by file name, descending,
        // with ordinal comparison.
        return result
            .OrderByDescending(b => b.CreatedAt)
            .ThenByDescending(b => b.FileName, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Копии нескольких работ одного хранилища, без повторов.</summary>
    public async Task<IReadOnlyList<RemoteBackupInfo>> ListAsync(
        StorageTarget target,
        IReadOnlyList<BackupJob> jobs,
        CancellationToken cancellationToken)
    {
        // All jobs share one provider, which is disposed after the last job has been listed.
        await using var provider = await _storageFactory.CreateAsync(target, cancellationToken);

        var result = new List<RemoteBackupInfo>();
        foreach (var job in jobs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            result.AddRange(await ListForJobAsync(provider, job, cancellationToken));
        }

        // Two jobs can list the same archive, and DistinctBy keeps the first occurrence, so the
        // order of jobs decides which record stays.
        return result
            .DistinctBy(b => b.RemotePath, StringComparer.Ordinal)
            .OrderByDescending(b => b.CreatedAt)
            .ThenByDescending(b => b.FileName, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Список архивов работы по JobArchiveCatalog. Архив, метаданные которого
    /// принадлежат другой работе, в список не попадает.
    /// </summary>
    private async Task<IReadOnlyList<RemoteBackupInfo>> ListForJobAsync(
        IStorageProvider provider,
        BackupJob job,
        CancellationToken cancellationToken)
    {
        // The catalog splits archives into owned and unproven ones, and both groups are listed
        // here, so the metadata check below is what drops archives that belong to other jobs.
        var listing = await JobArchiveCatalog.ListAsync(provider, job, _logger, cancellationToken);

        var result = new List<RemoteBackupInfo>();

        foreach (var archive in listing.Owned.Concat(listing.Unproven))
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Metadata the catalog already has is reused, and the sidecar is read only when the
            // catalog has none.
            var metadata = archive.Metadata
                ?? await TryReadSidecarAsync(provider, archive.Location.Directory, archive.File.Name, cancellationToken);

            // Only metadata that names another job excludes an archive. An archive without
            // metadata stays in the list and is given this job's Id.
            if (metadata is not null && metadata.JobId != job.Id)
                continue;

            result.Add(new RemoteBackupInfo
            {
                FileName = archive.File.Name,
                RemotePath = archive.File.FullPath,
                SizeBytes = archive.File.SizeBytes,
                ModifiedUtc = archive.File.ModifiedUtc,
                CreatedAt = metadata?.CreatedAtUtc
                            ?? new DateTimeOffset(archive.Parsed.LocalTimestamp).ToOffset(TimeSpan.Zero),
                BackupType = metadata?.BackupType ?? archive.Parsed.Type,
                JobName = metadata?.JobName ?? archive.Parsed.JobName,
                JobId = job.Id,
                BackupId = metadata?.BackupId,
                Sha256 = metadata?.ArchiveSha256,
                FileCount = metadata?.FileCount,
                HasMetadata = metadata is not null,
                Metadata = metadata,
                ItemName = metadata?.ItemName ?? archive.Parsed.ItemName,
            });
        }

        return result
            .OrderByDescending(b => b.CreatedAt)
            .ThenByDescending(b => b.FileName, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Метаданные архива из сайдкара. Нечитаемый сайдкар отмечается в журнале,
    /// и сведения тогда берутся из имени файла.
    /// </summary>
    private async Task<BackupMetadata?> TryReadSidecarAsync(
        IStorageProvider provider, string directory, string archiveFileName, CancellationToken cancellationToken)
    {
        // Only an unreadable sidecar is logged. The result's Metadata is returned as it is, and
        // when it is null the callers fill the record from the parsed file name.
        var read = await RemoteSidecar.ReadAsync(provider, directory, archiveFileName, cancellationToken);

        if (read.State == SidecarState.Unreadable)
        {
            _logger.LogWarning(
                "Метаданные копии {Archive}: {Problem}. Сведения будут взяты из имени файла",
                archiveFileName, read.Problem);
        }

        return read.Metadata;
    }

    /// <summary>JobId из имени подпапки; для корня хранилища — null.
    /// </summary>
    private static Guid? TryParseJobIdFromDirectory(string directory, string root)
    {
        // The root itself gives no job. A subdirectory gives a job only when its last path segment
        // parses as a GUID, and any other name gives null.
        if (RemotePath.Normalize(directory) == root)
            return null;

        return Guid.TryParse(RemotePath.GetFileName(directory), out var dirJobId) ? dirJobId : null;
    }
}
