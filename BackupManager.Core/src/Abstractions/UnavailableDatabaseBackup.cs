/*
 * An IDatabaseBackup whose every member throws a ConfigurationException, so any database call
 * fails with an error that IsRetryable marks as not worth repeating.
 */
using BackupManager.Core.Errors;
using BackupManager.Core.Model;

namespace BackupManager.Core.Abstractions;

/// <summary>Замена, когда модуль баз данных не установлен: любой вызов — отказ.</summary>
public sealed class UnavailableDatabaseBackup : IDatabaseBackup
{
    /// <summary>
    /// The throw happens synchronously when the method is called, because it is not async, so the
    /// caller sees it before any task is returned.
    /// </summary>
    public Task<IReadOnlyList<DatabaseInfo>> ListDatabasesAsync(DatabaseSource source, CancellationToken cancellationToken) =>
        throw Unavailable();

    public Task<IReadOnlyList<DatabaseDumpMetadata>> DumpAsync(DatabaseSource source, string workDirectory,
        IProgress<string>? progress, CancellationToken cancellationToken) => throw Unavailable();

    public Task RestoreAsync(DatabaseSource source, DatabaseDumpMetadata database, string dumpFilePath,
        string targetName, bool replaceExisting, CancellationToken cancellationToken) => throw Unavailable();

    /// <summary>
    /// Builds a new exception on each call; the first text is the user message and the second is
    /// the technical details.
    /// </summary>
    private static BackupManagerException Unavailable() => new ConfigurationException(
        "Модуль баз данных не установлен: копирование и восстановление баз недоступны.",
        "Служба запущена без модуля баз данных.");
}
