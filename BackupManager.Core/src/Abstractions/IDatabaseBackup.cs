/*
 * Database operations for a DatabaseSource: list its databases, dump them into a work directory,
 * and restore one dump; UnavailableDatabaseBackup implements this by refusing every call.
 */
using BackupManager.Core.Model;

namespace BackupManager.Core.Abstractions;

public interface IDatabaseBackup
{
    Task<IReadOnlyList<DatabaseInfo>> ListDatabasesAsync(DatabaseSource source, CancellationToken cancellationToken);

    Task<IReadOnlyList<DatabaseDumpMetadata>> DumpAsync(DatabaseSource source, string workDirectory,
        IProgress<string>? progress, CancellationToken cancellationToken);

    /// <summary>
    /// The dump is restored under targetName, and replaceExisting is passed through as the caller's
    /// choice about an existing target.
    /// </summary>
    Task RestoreAsync(DatabaseSource source, DatabaseDumpMetadata database, string dumpFilePath,
        string targetName, bool replaceExisting, CancellationToken cancellationToken);
}
