/*
 * Finds or establishes a shared storage ID for a target by reading small marker files named
 * ".dralarex-storage". It reads markers from the target's ancestor folders, stopping at the first
 * one found. It then scans sibling shares (network share) or sibling root folders (FTP) within a
 * 30-second budget for markers with a compatible volume size. If the target already has a marker,
 * the lowest ID by ordinal comparison wins, and the marker is rewritten when its ID or volume
 * changes. Otherwise a marker with the sibling's ID or a new ID is uploaded to the first folder
 * that accepts it. Storage errors are logged and yield null or the best ID known, while
 * cancellation propagates.
 */
using BackupManager.Core.Abstractions;
using BackupManager.Core.Model;
using BackupManager.Core.Storage;
using Microsoft.Extensions.Logging;

namespace BackupManager.Application.Retention;

/// <summary>
/// Какой общий номер у хранилища по адресу — и отсутствующий номер запрашивается, чтобы его записать.
/// </summary>
public static class StorageMarkerResolver
{
    /// <summary>Сколько соседних общих папок можно перебрать, если нужной метки среди них нет.</summary>
    public const int MaxSiblingFolders = 50;

    /// <summary>Сколько секунд отводится на просмотр соседних папок в поисках метки.</summary>
    public const int SiblingScanSeconds = 30;

    /// <summary>
    /// Источники размера тома, которым можно доверять как размеру хранилища.
    /// </summary>
    private static readonly HashSet<string> VolumeSources = new(StringComparer.Ordinal) { "windows", "ftp-smb", "smb-job" };

    /// <summary>
    /// Returns null when the target has no top folder or no ancestor folders, or when the storage
    /// cannot be read.
    /// </summary>
    public static async Task<string?> ResolveAsync(
        IStorageProviderFactory factory,
        StorageTarget target,
        ILogger logger,
        CancellationToken cancellationToken,
        StorageCapacity? capacity = null)
    {
        var top = StorageMarker.TopOf(target);
        if (top is null)
        {
            return null;
        }

        var ancestors = StorageMarker.Ancestors(top.Value.Path, top.Value.TopFolderLength);
        if (ancestors.Count == 0)
        {
            return null;
        }

        // A capacity total is trusted only when it is positive and comes from one of the listed
        // sources. A 500 GB total reported as "windows" is used; the same total from any other
        // source becomes null.
        var volume = capacity is { TotalBytes: > 0, Source: var source } && VolumeSources.Contains(source)
            ? capacity.TotalBytes
            : null;

        try
        {
            // The provider is created for the top-folder target, not for the target passed in.
            var provider = await factory.CreateAsync(top.Value.Target, cancellationToken);
            try
            {
                string? ownFolder = null;
                MarkerInfo? own = null;
                // Only the first ancestor that holds a readable marker counts; the remaining
                // ancestors are not read.
                foreach (var folder in ancestors)
                {
                    if (await TryReadAsync(provider, RemotePath.Combine(folder, ".dralarex-storage"), logger, cancellationToken) is { } info)
                    {
                        own = info;
                        ownFolder = folder;
                        break;
                    }
                }

                // A trusted capacity volume takes precedence over the volume stored in the
                // target's own marker when judging sibling compatibility.
                var knownVolume = volume ?? own?.VolumeBytes;
                var sibling = await FindInSiblingsAsync(
                    factory, provider, target, top.Value, knownVolume, logger, cancellationToken);

                if (own is not null)
                {
                    // The lower ID wins so that all addresses of one storage settle on the same
                    // number. For example, own "m2" and sibling "m1" resolve to "m1".
                    var winner = sibling is not null && string.CompareOrdinal(sibling.Id, own.Id) < 0
                        ? sibling.Id
                        : own.Id;
                    // A volume already stored in the marker is kept, and the capacity volume only
                    // fills it in when it is missing. The marker is rewritten only if the ID or
                    // the volume would change.
                    var winnerVolume = own.VolumeBytes ?? volume;
                    if (winner != own.Id || winnerVolume != own.VolumeBytes)
                    {
                        await TryRewriteAsync(provider, RemotePath.Combine(ownFolder!, ".dralarex-storage"), winner, winnerVolume, target, logger, cancellationToken);
                    }

                    return winner;
                }

                // A fresh ID is generated only when no compatible sibling marker was found.
                var id = sibling?.Id ?? StorageMarker.NewId();
                var content = StorageMarker.Build(id, volume ?? sibling?.VolumeBytes);
                // Explicit FTPS targets try only the first ancestor folder; all other kinds try
                // every ancestor in reverse order.
                var candidates = target.Kind == StorageKind.FtpsExplicit
                    ? ancestors.Take(1)
                    : ancestors.Reverse();
                foreach (var folder in candidates)
                {
                    var path = RemotePath.Combine(folder, ".dralarex-storage");
                    try
                    {
                        await using var stream = new MemoryStream(content);
                        await provider.UploadAsync(stream, path, content.Length,
                            progress: null, cancellationToken: cancellationToken);
                        // Номер читается с сервера, ровно как привязанный не этим вызовом.
                        return (await TryReadAsync(provider, path, logger, cancellationToken))?.Id ?? id;
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // A failed upload is logged at debug level, and the next candidate folder
                        // is tried.
                        logger.LogDebug("Метка хранилища в {Folder} на {Host} не записана: {Message}", folder, target.Host, ex.Message);
                    }
                }

                logger.LogInformation(
                    "Метка хранилища на {Host} не записана ни в одну папку от {Path} вверх — адреса этого хранилища центр не объединит",
                    target.Host, top.Value.Path);
                // With no marker written, the sibling's ID is still returned if there is one,
                // otherwise null.
                return sibling?.Id;
            }
            finally
            {
                // Runs on every return from the inner block, so the provider is disposed on each
                // path.
                await provider.DisposeAsync();
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation, including failure to connect, results in null.
            logger.LogInformation("Метка хранилища на {Host} не прочитана: {Message}", target.Host, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Ищет метки в соседних общих папках; из совместимых по тому возвращает метку с наименьшим номером.
    /// </summary>
    private static async Task<MarkerInfo?> FindInSiblingsAsync(
        IStorageProviderFactory factory,
        IStorageProvider provider,
        StorageTarget target,
        (StorageTarget Target, string Path, int TopFolderLength) top,
        long? knownVolume,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        // Sibling scanning is done only for network shares and FTP; every other kind returns null.
        if (target.Kind is not (StorageKind.NetworkShare or StorageKind.Ftp))
        {
            return null;
        }

        // The linked source cancels when the caller cancels or when the 30-second budget runs out,
        // whichever comes first.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        budget.CancelAfter(TimeSpan.FromSeconds(SiblingScanSeconds));
        var found = new List<MarkerInfo>();
        try
        {
            if (target.Kind == StorageKind.NetworkShare)
            {
                // For a host "\\srv\data\", trimming gives "\\srv\data" and the server part
                // "\\srv". Siblings are then "\\srv\name", excluding this share regardless of
                // case, up to 50 of them.
                var ownShare = top.Target.Host.TrimEnd('\\');
                var server = ownShare[..ownShare.LastIndexOf('\\')];
                foreach (var host in (await provider.ListServerSharesAsync(budget.Token))
                    .Select(name => $@"{server}\{name}")
                    .Where(host => !string.Equals(host, ownShare, StringComparison.OrdinalIgnoreCase))
                    .Take(MaxSiblingFolders))
                {
                    try
                    {
                        var other = await factory.CreateAsync(top.Target with { Host = host }, budget.Token);
                        try
                        {
                            // A sibling share's marker is read from that share's root.
                            if (await TryReadAsync(other, "/.dralarex-storage", logger, budget.Token) is { } info)
                            {
                                found.Add(info);
                            }
                        }
                        finally
                        {
                            await other.DisposeAsync();
                        }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // A share that fails to open is skipped, and the scan continues with the
                        // next one.
                        logger.LogDebug("Общая папка {Share} для метки хранилища не открылась: {Message}", host, ex.Message);
                    }
                }
            }
            else
            {
                // The target's own folder is the first segment of its normalized path. Root
                // folders with that name, compared without regard to case, are excluded from the
                // scan.
                var own = RemotePath.Normalize(top.Path).Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                var folders = (await provider.ListDirectoriesAsync("/", budget.Token))
                    .Where(folder => !string.Equals(RemotePath.GetFileName(folder), own, StringComparison.OrdinalIgnoreCase))
                    .Take(MaxSiblingFolders);
                foreach (var folder in folders)
                {
                    if (await TryReadAsync(provider, RemotePath.Combine(folder, ".dralarex-storage"), logger, budget.Token) is { } info)
                    {
                        found.Add(info);
                    }
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // The filter catches the budget's own timeout (cancellation while the caller has not
            // cancelled) along with other errors, so markers found so far are kept. Cancellation
            // by the caller propagates.
            logger.LogInformation(
                "Соседние общие папки {Host} для метки хранилища просмотрены не до конца: {Message}", target.Host, ex.Message);
        }

        // Only markers whose volume is compatible with the known one qualify, and among them the
        // lowest ordinal ID is returned.
        return found
            .Where(m => StorageMarker.VolumesCompatible(knownVolume, m.VolumeBytes))
            .OrderBy(m => m.Id, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    /// <summary>Переписывает метку на выбранный номер; ошибка записи только записывается в журнал.</summary>
    private static async Task TryRewriteAsync(
        IStorageProvider provider, string path, string id, long? volume, StorageTarget target, ILogger logger, CancellationToken cancellationToken)
    {
        // Write errors other than cancellation are logged, and the marker keeps its previous
        // content.
        try
        {
            var content = StorageMarker.Build(id, volume);
            await using var stream = new MemoryStream(content);
            await provider.UploadAsync(stream, path, content.Length, progress: null, cancellationToken: cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogInformation("Метка хранилища {Path} на {Host} не переписана на общий номер: {Message}", path, target.Host, ex.Message);
        }
    }

    private static async Task<MarkerInfo?> TryReadAsync(
        IStorageProvider provider, string path, ILogger logger, CancellationToken cancellationToken)
    {
        try
        {
            var info = await provider.GetFileInfoAsync(path, cancellationToken);
            // A marker is downloaded only if it exists and has 1 to 1024 bytes; an empty or larger
            // file yields null without a download.
            if (info is null or { SizeBytes: <= 0 or > 1024 })
            {
                return null;
            }

            using var buffer = new MemoryStream();
            await provider.DownloadAsync(path, buffer, progress: null, cancellationToken);
            return StorageMarker.ParseInfo(buffer.ToArray());
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any read or parse error other than cancellation is treated as if no marker were
            // there.
            logger.LogDebug("Метка хранилища {Path} не прочитана: {Message}", path, ex.Message);
            return null;
        }
    }
}
