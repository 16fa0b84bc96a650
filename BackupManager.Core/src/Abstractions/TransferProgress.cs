/*
 * Byte progress reported by storage uploads, downloads and archive verification.
 */
namespace BackupManager.Core.Abstractions;

public sealed record TransferProgress(long BytesTransferred, long TotalBytes);
