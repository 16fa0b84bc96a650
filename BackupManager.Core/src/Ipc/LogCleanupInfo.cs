/*
 * The result of clearing logs: how many files that clear removed and how many bytes it freed.
 */
namespace BackupManager.Core.Ipc;

/// <summary>Итог очистки журналов.</summary>
public sealed record LogCleanupInfo
{
    public int RemovedFileCount { get; init; }
    public long FreedBytes { get; init; }
}
