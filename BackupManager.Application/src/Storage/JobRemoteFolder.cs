using BackupManager.Core.Abstractions;
using BackupManager.Core.Model;
using BackupManager.Core.Naming;
using BackupManager.Core.Storage;

namespace BackupManager.Application.Storage;

/// <summary>
/// Где задача лежит на хранилище. Папка задачи — корень хранилища
/// (<c>/dataprotect</c>), и все задачи делят её, а не плодят вложенных.
/// </summary>
/// <remarks>
/// Раньше каждая задача создавала коробку: корень <c>/dataprotect/</c> с подпапками
/// по задачам внутри. При нескольких задачах это уже не хранилище, а завал вложенных
/// папок. Теперь корень задачи задаётся напрямую, без подпапки.
/// </remarks>
public static class JobRemoteFolder
{
    /// <summary>
    /// Папка задачи: сама корневая папка хранилища. Безымянный корень
    /// принимается как корень (<see cref="RemotePath.Normalize"/>).
    /// </summary>
    public static string GetDirectory(BackupJob job) => RemotePath.Normalize(job.Storage.RemoteRootPath);

    /// <summary>
    /// Подпапка задачи в прежнем формате: имя из <see cref="BackupJob.RemoteFolderName"/>,
    /// а для задач, созданных до появления этого поля, — санированное имя задачи.
    /// </summary>
    public static string GetLegacyFolderName(BackupJob job) =>
        string.IsNullOrWhiteSpace(job.RemoteFolderName)
            ? ArchiveNaming.SanitizeJobName(job.Name)
            : job.RemoteFolderName.Trim();

    /// <summary>Подпапка задачи в прежнем формате (<c>{root}/{folder}</c>).</summary>
    public static string GetLegacyNamedDirectory(BackupJob job) =>
        RemotePath.GetJobDirectory(job.Storage.RemoteRootPath, GetLegacyFolderName(job));

    /// <summary>Самое старое соглашение: <c>{root}/job-{id}</c>.</summary>
    public static string GetLegacyIdDirectory(BackupJob job) =>
        RemotePath.GetLegacyJobDirectory(job.Storage.RemoteRootPath, job.Id);

    /// <summary>
    /// Где архивы этой задачи. Первой — папка задачи, затем прежние — чтобы не
    /// расходиться с тем, где читается доверенное состояние.
    /// </summary>
    public static IReadOnlyList<JobArchiveLocation> GetReadLocations(BackupJob job)
    {
        // The job's own folder comes first; it is the storage root itself, so older layouts are
        // only fallbacks beneath it.
        string directory = GetDirectory(job);

        // Duplicates are dropped by exact path, keeping the first origin: if a legacy folder
        // resolves to the same path as the root, it is read once and stays tagged as Root.
        return new[]
            {
                new JobArchiveLocation(directory, JobArchiveOrigin.Root),
                new JobArchiveLocation(GetLegacyNamedDirectory(job), JobArchiveOrigin.LegacyNamedFolder),
                new JobArchiveLocation(GetLegacyIdDirectory(job), JobArchiveOrigin.LegacyIdFolder)
            }
            .DistinctBy(location => location.Directory, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Создаёт папку задачи на хранилище, ставшем активным, и возвращает её путь.
    /// Путь считается от внутреннего корня хранилища, который провайдер уже знает,
    /// — поэтому здесь подставляется обычный путь задачи, а не её папка.
    /// </summary>
    public static async Task<string> EnsureAsync(IStorageProvider provider, BackupJob job, CancellationToken cancellationToken)
    {
        // The provider already resolves paths against its internal root, so the plain job path is
        // ensured here rather than a legacy subfolder.
        string target = GetDirectory(job);
        await provider.EnsureDirectoryAsync(target, cancellationToken).ConfigureAwait(false);
        return target;
    }

    /// <summary>
    /// Фиксирует имя подпапки задачи в прежнем соглашении, если имя задачи уже меняли.
    /// Путь задачи — теперь корень хранилища, и сменить его название ему не под силу:
    /// без закрепления архивы, оставшиеся в подпапке, прошлая задача перестала бы видеть.
    /// Не нужно там, где имя задачи тоже никогда не менялось: тогда её подпапка и есть
    /// то, что считалось бы новым именем.
    /// </summary>
    public static BackupJob PinLegacyFolder(BackupJob? existing, BackupJob updated)
    {
        // A new job has no old subfolder to keep, and an explicit folder name set by the user is
        // never overwritten.
        if (existing is null || !string.IsNullOrWhiteSpace(updated.RemoteFolderName))
        {
            return updated;
        }

        string oldFolder = GetLegacyFolderName(existing);
        // If the sanitized new name yields the same folder, pinning adds nothing: the default
        // already finds the old archives.
        if (string.Equals(oldFolder, ArchiveNaming.SanitizeJobName(updated.Name), StringComparison.Ordinal))
        {
            return updated;
        }

        // Keeps the old subfolder name so archives left there stay readable after a rename.
        return updated with { RemoteFolderName = oldFolder };
    }
}
