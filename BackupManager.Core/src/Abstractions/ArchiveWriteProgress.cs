/*
 * Progress reported by IArchiveWriter.CreateAsync while files are being packed.
 */
namespace BackupManager.Core.Abstractions;

public sealed record ArchiveWriteProgress(long FilesProcessed, long BytesProcessed, string? CurrentFile);
