/*
 * Marks an archive entry whose path leads outside the restore folder; it names both paths in the
 * user and technical texts.
 */
using BackupManager.Core.Model;

namespace BackupManager.Core.Errors;

/// <summary>Запись архива указывает за пределы папки восстановления.</summary>
public sealed class UnsafeArchiveEntryException(string entryName, string destination)
    : BackupManagerException(ErrorCategory.Archive,
        $"Архив содержит недопустимый путь «{entryName}»: восстановление остановлено.",
        $"Запись «{entryName}» выходит за пределы папки «{destination}».")
{
    /// <summary>
    /// Always false, because a retry would read the same entry name from the same archive.
    /// </summary>
    public override bool IsRetryable => false;
}
