using BackupManager.Core.Model;

namespace BackupManager.Application.Backup;

/// <summary>
/// Выбор вида копии для задания «только изменения»: полная открывает цепочку,
/// следующие опираются на неё, пока цепочка не наберёт заданную длину.
/// </summary>
public static class BackupChainPlanner
{
    /// <summary>Полная копия начинает свою цепочку: её номер и есть номер цепочки.</summary>
    public static BackupChainPlan Full(Guid backupId, string reason) => new()
    {
        Type = BackupType.Full,
        Reason = reason,
        ChainId = backupId,
        ChainIndex = 0
    };

    /// <param name="successfulRuns">Удачные запуски задания с архивом, в любом порядке.</param>
    public static BackupChainPlan Plan(BackupJob job, Guid backupId, IReadOnlyList<BackupRunRecord> successfulRuns)
    {
        if (job.Type == BackupType.Full)
            return Full(backupId, "в задании выбрана полная копия");

        // Newest first: the chain is everything from the latest full copy on.
        var runs = successfulRuns
            .Where(r => !string.IsNullOrEmpty(r.ArchiveFileName))
            .OrderByDescending(r => r.StartedAtUtc)
            .ToList();
        var baseIndex = runs.FindIndex(r => r.BackupType == BackupType.Full);
        if (baseIndex < 0)
            return Full(backupId, "полной копии ещё нет, с неё начинается цепочка");

        var full = runs[baseIndex];
        if (full.BackupId is not { } chainId)
            return Full(backupId, "у последней полной копии нет номера, начинаем цепочку заново");

        var chain = runs.Take(baseIndex + 1).Reverse().ToList();
        if (chain.Any(r => r.RemoteFileMissing))
            return Full(backupId, "копии цепочки нет на хранилище, начинаем цепочку заново");

        // The chain length of the job; without one, the number of kept copies is the length.
        var length = job.Retention.ChainLength > 0 ? job.Retention.ChainLength : job.Retention.KeepLastCount;
        if (length > 0 && chain.Count >= length)
            return Full(backupId, $"цепочка набрала {chain.Count} копий, начинается новая");

        var incremental = job.Type == BackupType.Incremental;
        // An increment needs every copy since the full one; a differential copy only the full one.
        var links = incremental ? chain : [full];
        return new BackupChainPlan
        {
            Type = job.Type,
            Reason = incremental
                ? $"изменения с прошлой копии, копия {chain.Count + 1} в цепочке"
                : "изменения с последней полной копии",
            Chain = links.Select(r => new BackupChainLink(r.RunId, r.ArchiveFileName!)).ToList(),
            ChainId = chainId,
            ChainIndex = incremental ? chain.Count : 1,
            BaseArchiveFileName = full.ArchiveFileName,
            ChangesSinceUtc = incremental ? chain[^1].StartedAtUtc : full.StartedAtUtc
        };
    }
}
