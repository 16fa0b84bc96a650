/*
 * Opens or verifies an archive file by its local path, with an optional password, and reports
 * verification progress as TransferProgress.
 */
namespace BackupManager.Core.Abstractions;

public interface IArchiveReader
{
    Task<IArchiveHandle> OpenAsync(string archivePath, string? password, CancellationToken cancellationToken);

    Task<ArchiveVerificationResult> VerifyAsync(string archivePath, ArchiveVerificationLevel level, string? password,
        IProgress<TransferProgress>? progress, CancellationToken cancellationToken);
}
