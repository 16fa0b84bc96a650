/*
 * Sorts the files in every read location of a job into owned archives, archives backed only by
 * their legacy folder name, and unfinished uploads. Each file name is parsed with ArchiveNaming;
 * an upload name first has its upload suffix stripped. Ownership comes from the job tag in the
 * name or from the legacy job-id folder. A job-name match in the legacy named folder counts only
 * as unproven. Sidecar files, unparseable names and other jobs' archives are dropped.
 */
using BackupManager.Core.Abstractions;
using BackupManager.Core.Model;
using BackupManager.Core.Naming;
using Microsoft.Extensions.Logging;

namespace BackupManager.Application.Storage;

/// <summary>
/// Архивы задания во всех его папках (<see cref="JobRemoteFolder.GetReadLocations"/>). Корень
/// хранилища делят задания, поэтому своим считается архив с меткой задания в имени или лежащий
/// в подпапке <c>job-{id}</c>; чужие архивы в список не попадают.
/// </summary>
public static class JobArchiveCatalog
{
    public static async Task<JobArchiveListing> ListAsync(IStorageProvider provider, BackupJob job, ILogger logger, CancellationToken cancellationToken)
    {
        // Sanitized once so it compares with the job names parsed from files.
        var name = ArchiveNaming.SanitizeJobName(job.Name);
        var owned = new List<JobArchive>();
        var unproven = new List<JobArchive>();
        var uploads = new List<RemoteFileInfo>();

        foreach (var location in JobRemoteFolder.GetReadLocations(job))
        {
            // Legacy folders usually do not exist; only the root is required.
            if (location.Origin != JobArchiveOrigin.Root
                && !await provider.DirectoryExistsAsync(location.Directory, cancellationToken).ConfigureAwait(false))
            {
                continue;
            }

            var byId = location.Origin == JobArchiveOrigin.LegacyIdFolder;
            foreach (var file in await provider.ListFilesAsync(location.Directory, cancellationToken).ConfigureAwait(false))
            {
                if (ArchiveNaming.IsSidecarFile(file.Name))
                    continue;

                var upload = ArchiveNaming.IsUploadingFile(file.Name);
                // The suffix is taken as what BuildUploadingFileName adds to an empty name and is
                // cut from the end, leaving the archive name to parse.
                var archiveName = upload ? file.Name[..^ArchiveNaming.BuildUploadingFileName(string.Empty).Length] : file.Name;
                if (!ArchiveNaming.TryParse(archiveName, out var parsed))
                    continue;

                var tagged = parsed.BelongsTo(job.Id);
                if (upload)
                {
                    // Untagged uploads in the legacy named folder are never collected, even when
                    // their job name matches.
                    if (tagged || byId)
                        uploads.Add(file);
                    continue;
                }

                if (tagged || byId)
                {
                    // The tag takes precedence: a tagged archive in the id folder is recorded as
                    // NameTag.
                    owned.Add(new JobArchive(file, parsed, location, tagged ? OwnershipProof.NameTag : OwnershipProof.IdFolder));
                }
                else if (location.Origin == JobArchiveOrigin.LegacyNamedFolder
                         && string.Equals(parsed.JobName, name, StringComparison.OrdinalIgnoreCase))
                {
                    unproven.Add(new JobArchive(file, parsed, location, OwnershipProof.FolderName));
                }
            }
        }

        logger.LogDebug("Задание «{JobName}»: архивов {Owned}, без доказанной принадлежности {Unproven}, недоделанных загрузок {Uploads}",
            job.Name, owned.Count, unproven.Count, uploads.Count);
        return new JobArchiveListing { Owned = owned, Unproven = unproven, OwnUploads = uploads };
    }
}
