/*
 * Records backup runs and restore runs in two SQLite tables through Dapper, using one row per run
 * ID or restore ID. Each method opens its own connection from the shared database object and
 * disposes it when the method returns. Saves are upserts, so a run can be written several times as
 * it progresses: the first call inserts the row, and later calls overwrite only the columns named
 * in the UPDATE clause. Enums are stored as integers, flags as 0 or 1, and warning or storage
 * lists as JSON text. Reads map rows into private row classes and then into model records.
 */
using System.Data;
using BackupManager.Application.Serialization;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Model;
using Dapper;

namespace BackupManager.Infrastructure.Persistence;

/// <summary>
/// История копий и восстановлений в SQLite. Запись запуска выполняется слитно (upsert):
/// последующие события только дополняют запись.
/// </summary>
public sealed class SqliteHistoryStore(SqliteDatabase database) : IHistoryStore
{
    public Task InitializeAsync(CancellationToken cancellationToken) =>
        database.EnsureInitializedAsync(cancellationToken);

    /// <summary>
    /// A column that is absent from the UPDATE list keeps the value from the first insert. Those
    /// columns are job_id, started_at_utc and remote_file_missing. A later save therefore cannot
    /// move a run's start time, reassign its job, or clear a missing-file flag set by
    /// MarkRemoteFileMissingAsync.
    /// </summary>
    public async Task SaveBackupRunAsync(BackupRunRecord record, CancellationToken cancellationToken)
    {
        await using var connection = await database.OpenAsync(cancellationToken);
        const string sql = """
            INSERT INTO backup_runs (
                run_id, job_id, job_name, backup_id, started_at_utc, completed_at_utc,
                scheduled_for_utc, status, last_phase, backup_type, file_count, total_bytes,
                archive_size_bytes, archive_sha256, archive_file_name, remote_path,
                remote_file_missing, attempt_count, error_category, error_message, warnings_json,
                storages_json)
            VALUES (
                @RunId, @JobId, @JobName, @BackupId, @StartedAtUtc, @CompletedAtUtc,
                @ScheduledForUtc, @Status, @LastPhase, @BackupType, @FileCount, @TotalBytes,
                @ArchiveSizeBytes, @ArchiveSha256, @ArchiveFileName, @RemotePath,
                @RemoteFileMissing, @AttemptCount, @ErrorCategory, @ErrorMessage, @WarningsJson,
                @StoragesJson)
            ON CONFLICT(run_id) DO UPDATE SET
                job_name            = excluded.job_name,
                backup_id           = excluded.backup_id,
                completed_at_utc    = excluded.completed_at_utc,
                scheduled_for_utc   = excluded.scheduled_for_utc,
                status              = excluded.status,
                last_phase          = excluded.last_phase,
                -- Вид копии выбирается уже после создания записи: в начале запуска он ещё
                -- неизвестен. Без этой строки в истории у всех копий оставалось «полная»,
                -- и планировщик, который ищет по истории последнюю полную копию,
                -- строил цепочку неправильно.
                backup_type         = excluded.backup_type,
                file_count          = excluded.file_count,
                total_bytes         = excluded.total_bytes,
                archive_size_bytes  = excluded.archive_size_bytes,
                archive_sha256      = excluded.archive_sha256,
                archive_file_name   = excluded.archive_file_name,
                remote_path         = excluded.remote_path,
                attempt_count       = excluded.attempt_count,
                error_category      = excluded.error_category,
                error_message       = excluded.error_message,
                warnings_json       = excluded.warnings_json,
                storages_json       = excluded.storages_json;
            """;
        // Enums go in as plain integers and are cast back in BackupRunRow.ToRecord, so renumbering
        // an enum member would change the meaning of rows already stored. A nullable enum with no
        // value is written as SQL NULL. The two lists are stored as JSON text columns.
        await connection.ExecuteAsync(sql, new
        {
            record.RunId,
            record.JobId,
            record.JobName,
            record.BackupId,
            record.StartedAtUtc,
            record.CompletedAtUtc,
            record.ScheduledForUtc,
            Status = (int)record.Status,
            LastPhase = record.LastPhase.HasValue ? (int?)record.LastPhase.Value : null,
            BackupType = (int)record.BackupType,
            record.FileCount,
            record.TotalBytes,
            record.ArchiveSizeBytes,
            record.ArchiveSha256,
            record.ArchiveFileName,
            record.RemotePath,
            RemoteFileMissing = record.RemoteFileMissing ? 1 : 0,
            record.AttemptCount,
            ErrorCategory = record.ErrorCategory.HasValue ? (int?)record.ErrorCategory.Value : null,
            record.ErrorMessage,
            WarningsJson = BackupJson.Serialize(record.Warnings),
            StoragesJson = BackupJson.Serialize(record.Storages)
        });
    }

    /// <summary>
    /// Because run_id is the upsert's conflict target, it has to be unique, so at most one row can
    /// match. If no row matches, the method returns null.
    /// </summary>
    public async Task<BackupRunRecord?> GetBackupRunAsync(Guid runId, CancellationToken cancellationToken)
    {
        await using var connection = await database.OpenAsync(cancellationToken);
        var row = await connection.QuerySingleOrDefaultAsync<BackupRunRow>(
            "SELECT * FROM backup_runs WHERE run_id = @RunId;", new { RunId = runId });
        return row?.ToRecord();
    }

    /// <summary>
    /// A null jobId makes the first WHERE condition true, so runs from every job are returned.
    /// Results are newest first by start time and capped at the limit. A limit of 0 returns an
    /// empty list, and in SQLite a negative LIMIT removes the cap.
    /// </summary>
    public async Task<IReadOnlyList<BackupRunRecord>> GetBackupRunsAsync(
        Guid? jobId, int limit, CancellationToken cancellationToken)
    {
        await using var connection = await database.OpenAsync(cancellationToken);
        var rows = await connection.QueryAsync<BackupRunRow>("""
            SELECT * FROM backup_runs
            WHERE (@JobId IS NULL OR job_id = @JobId)
            ORDER BY started_at_utc DESC
            LIMIT @Limit;
            """, new { JobId = jobId, Limit = limit });
        return rows.Select(r => r.ToRecord()).ToList();
    }

    /// <summary>
    /// Runs that completed with warnings count as successful here. Ordering uses the completion
    /// time and falls back to the start time for rows that have none. For example, a run started at
    /// 10:00 and completed at 12:00 ranks above one started at 11:00 and completed at 11:30.
    /// </summary>
    public async Task<BackupRunRecord?> GetLastSuccessfulRunAsync(Guid jobId, CancellationToken cancellationToken)
    {
        await using var connection = await database.OpenAsync(cancellationToken);
        var row = await connection.QueryFirstOrDefaultAsync<BackupRunRow>("""
            SELECT * FROM backup_runs
            WHERE job_id = @JobId AND status IN (@Success, @Warning)
            ORDER BY COALESCE(completed_at_utc, started_at_utc) DESC
            LIMIT 1;
            """, new
        {
            JobId = jobId,
            Success = (int)BackupStatus.Success,
            Warning = (int)BackupStatus.CompletedWithWarnings
        });
        return row?.ToRecord();
    }

    /// <summary>
    /// This method ignores status, so the result can be a failed run or one still in progress. It
    /// returns null if the job has no rows.
    /// </summary>
    public async Task<BackupRunRecord?> GetLastRunAsync(Guid jobId, CancellationToken cancellationToken)
    {
        await using var connection = await database.OpenAsync(cancellationToken);
        var row = await connection.QueryFirstOrDefaultAsync<BackupRunRow>("""
            SELECT * FROM backup_runs
            WHERE job_id = @JobId
            ORDER BY started_at_utc DESC
            LIMIT 1;
            """, new { JobId = jobId });
        return row?.ToRecord();
    }

    /// <summary>
    /// Only successful runs whose archive_file_name is set are returned, newest first by start
    /// time, with no limit. A success row that was saved before its archive name was known is left
    /// out.
    /// </summary>
    public async Task<IReadOnlyList<BackupRunRecord>> GetSuccessfulRunsWithArchiveAsync(
        Guid jobId, CancellationToken cancellationToken)
    {
        await using var connection = await database.OpenAsync(cancellationToken);
        var rows = await connection.QueryAsync<BackupRunRow>("""
            SELECT * FROM backup_runs
            WHERE job_id = @JobId
              AND status IN (@Success, @Warning)
              AND archive_file_name IS NOT NULL
            ORDER BY started_at_utc DESC;
            """, new
        {
            JobId = jobId,
            Success = (int)BackupStatus.Success,
            Warning = (int)BackupStatus.CompletedWithWarnings
        });
        return rows.Select(r => r.ToRecord()).ToList();
    }

    /// <summary>
    /// Restores use the same upsert pattern as backup runs. Here archive_file_name, started_at_utc
    /// and destination_path are kept from the first insert, while backup_id and job_id can still be
    /// filled in by a later save.
    /// </summary>
    public async Task SaveRestoreAsync(RestoreRecord record, CancellationToken cancellationToken)
    {
        await using var connection = await database.OpenAsync(cancellationToken);
        const string sql = """
            INSERT INTO restore_runs (
                restore_id, backup_id, job_id, archive_file_name, started_at_utc, completed_at_utc,
                destination_path, status, files_restored, files_skipped, files_overwritten,
                files_failed, bytes_restored, error_category, error_message, warnings_json)
            VALUES (
                @RestoreId, @BackupId, @JobId, @ArchiveFileName, @StartedAtUtc, @CompletedAtUtc,
                @DestinationPath, @Status, @FilesRestored, @FilesSkipped, @FilesOverwritten,
                @FilesFailed, @BytesRestored, @ErrorCategory, @ErrorMessage, @WarningsJson)
            ON CONFLICT(restore_id) DO UPDATE SET
                backup_id         = excluded.backup_id,
                job_id            = excluded.job_id,
                completed_at_utc  = excluded.completed_at_utc,
                status            = excluded.status,
                files_restored    = excluded.files_restored,
                files_skipped     = excluded.files_skipped,
                files_overwritten = excluded.files_overwritten,
                files_failed      = excluded.files_failed,
                bytes_restored    = excluded.bytes_restored,
                error_category    = excluded.error_category,
                error_message     = excluded.error_message,
                warnings_json     = excluded.warnings_json;
            """;
        await connection.ExecuteAsync(sql, new
        {
            record.RestoreId,
            record.BackupId,
            record.JobId,
            record.ArchiveFileName,
            record.StartedAtUtc,
            record.CompletedAtUtc,
            record.DestinationPath,
            Status = (int)record.Status,
            record.FilesRestored,
            record.FilesSkipped,
            record.FilesOverwritten,
            record.FilesFailed,
            record.BytesRestored,
            ErrorCategory = record.ErrorCategory.HasValue ? (int?)record.ErrorCategory.Value : null,
            record.ErrorMessage,
            WarningsJson = BackupJson.Serialize(record.Warnings)
        });
    }

    /// <summary>
    /// Restores from all jobs are returned, newest first by start time and capped by limit, with
    /// the same LIMIT rules as GetBackupRunsAsync.
    /// </summary>
    public async Task<IReadOnlyList<RestoreRecord>> GetRestoresAsync(int limit, CancellationToken cancellationToken)
    {
        await using var connection = await database.OpenAsync(cancellationToken);
        var rows = await connection.QueryAsync<RestoreRunRow>(
            "SELECT * FROM restore_runs ORDER BY started_at_utc DESC LIMIT @Limit;",
            new { Limit = limit });
        return rows.Select(r => r.ToRecord()).ToList();
    }

    /// <summary>
    /// The UPDATE matches zero rows for an unknown run ID, so nothing happens in that case. Once
    /// set, the flag persists because the backup upsert never updates this column.
    /// </summary>
    public async Task MarkRemoteFileMissingAsync(Guid runId, CancellationToken cancellationToken)
    {
        await using var connection = await database.OpenAsync(cancellationToken);
        await connection.ExecuteAsync(
            "UPDATE backup_runs SET remote_file_missing = 1 WHERE run_id = @RunId;",
            new { RunId = runId });
    }

    /// <summary>Внутренняя строка таблицы запусков копирования с сериализованными данными.</summary>
    private sealed class BackupRunRow
    {
        /// <summary>
        /// The snake_case property names match the column names exactly, which lets Dapper fill
        /// them from SELECT * by name.
        /// </summary>
        public Guid run_id { get; init; }
        public Guid job_id { get; init; }
        public string job_name { get; init; } = string.Empty;
        public Guid? backup_id { get; init; }
        public DateTimeOffset started_at_utc { get; init; }
        public DateTimeOffset? completed_at_utc { get; init; }
        public DateTimeOffset? scheduled_for_utc { get; init; }
        public int status { get; init; }
        public int? last_phase { get; init; }
        public int backup_type { get; init; }
        public long file_count { get; init; }
        public long total_bytes { get; init; }
        public long archive_size_bytes { get; init; }
        public string? archive_sha256 { get; init; }
        public string? archive_file_name { get; init; }
        public string? remote_path { get; init; }
        /// <summary>
        /// The flag is read as an integer, and ToRecord treats any nonzero value as true.
        /// </summary>
        public long remote_file_missing { get; init; }
        public int attempt_count { get; init; }
        public int? error_category { get; init; }
        public string? error_message { get; init; }
        /// <summary>
        /// This initializer applies only when Dapper does not assign the property. If the stored
        /// JSON deserializes to null, ToRecord falls back to an empty list.
        /// </summary>
        public string warnings_json { get; init; } = "[]";
        public string storages_json { get; init; } = "[]";

        /// <summary>
        /// The integer casts to BackupStatus, BackupPhase, BackupType and ErrorCategory do not
        /// check the value, so an unknown stored number becomes an undefined enum value without
        /// raising an error.
        /// </summary>
        public BackupRunRecord ToRecord() => new()
        {
            RunId = run_id,
            JobId = job_id,
            JobName = job_name,
            BackupId = backup_id,
            StartedAtUtc = started_at_utc,
            CompletedAtUtc = completed_at_utc,
            ScheduledForUtc = scheduled_for_utc,
            Status = (BackupStatus)status,
            LastPhase = last_phase.HasValue ? (BackupPhase)last_phase.Value : null,
            BackupType = (BackupType)backup_type,
            FileCount = file_count,
            TotalBytes = total_bytes,
            ArchiveSizeBytes = archive_size_bytes,
            ArchiveSha256 = archive_sha256,
            ArchiveFileName = archive_file_name,
            RemotePath = remote_path,
            RemoteFileMissing = remote_file_missing != 0,
            AttemptCount = attempt_count,
            ErrorCategory = error_category.HasValue ? (ErrorCategory)error_category.Value : null,
            ErrorMessage = error_message,
            Warnings = BackupJson.Deserialize<List<string>>(warnings_json) ?? [],
            Storages = BackupJson.Deserialize<List<StorageDelivery>>(storages_json) ?? []
        };
    }

    /// <summary>Внутренняя строка таблицы восстановлений.</summary>
    private sealed class RestoreRunRow
    {
        public Guid restore_id { get; init; }
        /// <summary>
        /// The backup and job references are nullable for restores, unlike on backup runs.
        /// </summary>
        public Guid? backup_id { get; init; }
        public Guid? job_id { get; init; }
        public string archive_file_name { get; init; } = string.Empty;
        public DateTimeOffset started_at_utc { get; init; }
        public DateTimeOffset? completed_at_utc { get; init; }
        public string destination_path { get; init; } = string.Empty;
        public int status { get; init; }
        public long files_restored { get; init; }
        public long files_skipped { get; init; }
        public long files_overwritten { get; init; }
        public long files_failed { get; init; }
        public long bytes_restored { get; init; }
        public int? error_category { get; init; }
        public string? error_message { get; init; }
        public string warnings_json { get; init; } = "[]";

        /// <summary>
        /// Restore rows convert back to records with the same unchecked enum casts and the same
        /// empty-list fallback for warnings as BackupRunRow.ToRecord.
        /// </summary>
        public RestoreRecord ToRecord() => new()
        {
            RestoreId = restore_id,
            BackupId = backup_id,
            JobId = job_id,
            ArchiveFileName = archive_file_name,
            StartedAtUtc = started_at_utc,
            CompletedAtUtc = completed_at_utc,
            DestinationPath = destination_path,
            Status = (RestoreStatus)status,
            FilesRestored = files_restored,
            FilesSkipped = files_skipped,
            FilesOverwritten = files_overwritten,
            FilesFailed = files_failed,
            BytesRestored = bytes_restored,
            ErrorCategory = error_category.HasValue ? (ErrorCategory)error_category.Value : null,
            ErrorMessage = error_message,
            Warnings = BackupJson.Deserialize<List<string>>(warnings_json) ?? []
        };
    }
}
