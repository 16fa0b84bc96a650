/*
 * Compression choice for a job's archive; Optimal is value 0, so it is the default.
 */
namespace BackupManager.Core.Model;

public enum ArchiveCompressionLevel
{
    Optimal,
    Fastest,
    NoCompression,
    SmallestSize
}
