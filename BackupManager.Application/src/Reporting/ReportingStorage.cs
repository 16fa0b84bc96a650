using BackupManager.Core.Model;
using BackupManager.Core.Storage;

namespace BackupManager.Application.Reporting;

/// <summary>Куда уходят отчёты: отдельное хранилище отчётов и (или) хранилища заданий.</summary>
public static class ReportingStorage
{
    /// <summary>Папка отчётов хранилища: <c>reports</c> в его корне (у центра напрямую — <c>/reports</c>).</summary>
    public const string FolderName = "reports";

    public static bool UsesDedicated(ReportingSettings reporting) => reporting.Destination == ReportDestination.DedicatedStorage;

    /// <summary>Отдельное хранилище, если оно выбрано и заполнено.</summary>
    public static StorageTarget? Dedicated(ReportingSettings reporting)
        => UsesDedicated(reporting) && reporting.DedicatedStorage is { } storage && !string.IsNullOrWhiteSpace(storage.Host)
            ? storage
            : null;

    public static bool HasFallback(ReportingSettings reporting) => reporting.FallbackToJobStorage;

    public static string ReportsFolder(StorageTarget target)
        => target.Kind == StorageKind.Hub
            ? "/" + FolderName
            : RemotePath.Combine(RemotePath.Normalize(target.RemoteRootPath), FolderName);

    /// <summary>
    /// Хранилища отчётов задания по порядку: отдельное, затем (при откате) хранилища задания.
    /// Пусто — отдельное выбрано, но не заполнено.
    /// </summary>
    public static IReadOnlyList<StorageTarget> RoutesForJob(ReportingSettings reporting, BackupJob job)
    {
        if (!UsesDedicated(reporting))
            return job.AllStorages;
        if (Dedicated(reporting) is not { } dedicated)
            return [];
        return HasFallback(reporting) ? [dedicated, .. job.AllStorages] : [dedicated];
    }
}
