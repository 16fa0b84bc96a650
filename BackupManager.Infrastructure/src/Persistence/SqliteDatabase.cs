using System.Data;
using System.Globalization;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace BackupManager.Infrastructure.Persistence;

/// <summary>
/// Файл базы истории и соединения с ним.
/// </summary>
public sealed class SqliteDatabase
{
    #region КОНСТАНТЫ

    /// <summary>
    /// Схема базы истории копий.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS backup_runs (
            run_id              TEXT PRIMARY KEY,
            job_id              TEXT NOT NULL,
            job_name            TEXT NOT NULL,
            backup_id           TEXT NULL,
            started_at_utc      TEXT NOT NULL,
            completed_at_utc    TEXT NULL,
            scheduled_for_utc   TEXT NULL,
            status              INTEGER NOT NULL,
            last_phase          INTEGER NULL,
            backup_type         INTEGER NOT NULL,
            file_count          INTEGER NOT NULL DEFAULT 0,
            total_bytes         INTEGER NOT NULL DEFAULT 0,
            archive_size_bytes  INTEGER NOT NULL DEFAULT 0,
            archive_sha256      TEXT NULL,
            archive_file_name   TEXT NULL,
            remote_path         TEXT NULL,
            remote_file_missing INTEGER NOT NULL DEFAULT 0,
            attempt_count       INTEGER NOT NULL DEFAULT 1,
            error_category      INTEGER NULL,
            error_message       TEXT NULL,
            warnings_json       TEXT NOT NULL DEFAULT '[]',
            storages_json       TEXT NOT NULL DEFAULT '[]'
        );

        CREATE INDEX IF NOT EXISTS ix_backup_runs_job_started
            ON backup_runs (job_id, started_at_utc DESC);

        CREATE INDEX IF NOT EXISTS ix_backup_runs_job_status
            ON backup_runs (job_id, status, completed_at_utc DESC);

        CREATE TABLE IF NOT EXISTS restore_runs (
            restore_id          TEXT PRIMARY KEY,
            backup_id           TEXT NULL,
            job_id              TEXT NULL,
            archive_file_name   TEXT NOT NULL,
            started_at_utc      TEXT NOT NULL,
            completed_at_utc    TEXT NULL,
            destination_path    TEXT NOT NULL,
            status              INTEGER NOT NULL,
            files_restored      INTEGER NOT NULL DEFAULT 0,
            files_skipped       INTEGER NOT NULL DEFAULT 0,
            files_overwritten   INTEGER NOT NULL DEFAULT 0,
            files_failed        INTEGER NOT NULL DEFAULT 0,
            bytes_restored      INTEGER NOT NULL DEFAULT 0,
            error_category      INTEGER NULL,
            error_message       TEXT NULL,
            warnings_json       TEXT NOT NULL DEFAULT '[]'
        );

        CREATE INDEX IF NOT EXISTS ix_restore_runs_started
            ON restore_runs (started_at_utc DESC);

        CREATE TABLE IF NOT EXISTS job_state (
            job_id                        TEXT PRIMARY KEY,
            schedule_processed_up_to_utc  TEXT NULL,
            last_missed_notified_for_utc  TEXT NULL,
            last_scheduled_run_utc        TEXT NULL
        );

        CREATE TABLE IF NOT EXISTS alert_state (
            key                 TEXT PRIMARY KEY,
            state               INTEGER NOT NULL,
            reason              TEXT NULL,
            first_detected_utc  TEXT NOT NULL,
            last_sent_utc       TEXT NULL,
            run_id              TEXT NULL
        );

        -- Очередь сообщений Telegram прежних версий. С 1.2 бекаппер сам сообщений не рассылает —
        -- этим занимается центр отчётов, — и недоставленным старым сообщениям здесь не место.
        DROP INDEX IF EXISTS ix_notification_queue_pending;
        DROP TABLE IF EXISTS notification_queue;

        -- Состав цепочки копий: что уже лежит в копиях этой цепочки.
        -- Нужен, чтобы копия «только изменения» бралась не по одной дате правки файла:
        -- скопированный в папку файл сохраняет прежнюю дату и по времени выглядит старым,
        -- хотя в копиях его ещё нет.
        CREATE TABLE IF NOT EXISTS chain_files (
            job_id          TEXT NOT NULL,
            archive_path    TEXT NOT NULL,
            size_bytes      INTEGER NOT NULL,
            modified_utc    TEXT NOT NULL,
            PRIMARY KEY (job_id, archive_path)
        );

        CREATE TABLE IF NOT EXISTS chain_snapshot (
            job_id      TEXT PRIMARY KEY,
            chain_id    TEXT NOT NULL,
            updated_utc TEXT NOT NULL
        );
        """;

    #endregion

    #region ПОЛЯ

    /// <summary>
    /// Built once in the constructor, so every connection opened here uses the same file and
    /// options.
    /// </summary>
    private readonly string _connectionString;
    private readonly ILogger<SqliteDatabase> _logger;
    /// <summary>
    /// The semaphore serializes the one-time setup. _initialized is set only after the setup
    /// succeeds, so a failed attempt is retried on the next call.
    /// </summary>
    private readonly SemaphoreSlim _initLock = new(1, 1);
    private bool _initialized;

    // Отключаем встроенные мапперы дат и GUID и включаем явные обработчики.
    static SqliteDatabase()
    {
        // Runs once per process, before the first instance is created. Storing dates and ids as
        // text matches the TEXT columns in the schema.
        SqlMapper.RemoveTypeMap(typeof(DateTimeOffset));
        SqlMapper.RemoveTypeMap(typeof(DateTimeOffset?));
        SqlMapper.RemoveTypeMap(typeof(Guid));
        SqlMapper.RemoveTypeMap(typeof(Guid?));
        SqlMapper.AddTypeHandler(new DateTimeOffsetHandler());
        SqlMapper.AddTypeHandler(new NullableDateTimeOffsetHandler());
        SqlMapper.AddTypeHandler(new GuidHandler());
        SqlMapper.AddTypeHandler(new NullableGuidHandler());
    }

    #endregion

    #region КОНСТРУКТОРЫ

    public SqliteDatabase(string databasePath, ILogger<SqliteDatabase> logger)
    {
        DatabasePath = databasePath;
        _logger = logger;
        // ReadWriteCreate lets SQLite create a missing file. Shared cache and pooling let
        // connections opened by this process reuse cached pages and pooled handles.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            Pooling = true
        };

        _connectionString = builder.ToString();
    }

    #endregion

    #region СВОЙСТВА

    /// <summary>Путь к файлу базы истории.</summary>
    public string DatabasePath { get; }

    #endregion

    #region ПУБЛИЧНЫЕ МЕТОДЫ

    /// <summary>
    /// Each call returns a new open connection owned by the caller, who is expected to dispose it,
    /// as the store methods do with await using.
    /// </summary>
    public async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        await EnsureInitializedAsync(cancellationToken);
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        return connection;
    }

    public async Task EnsureInitializedAsync(CancellationToken cancellationToken)
    {
        // This fast path skips the lock once setup is done. The second check after WaitAsync stops
        // concurrent first callers from running the setup twice.
        if (_initialized)
        {
            return;
        }

        await _initLock.WaitAsync(cancellationToken);
        try
        {
            if (_initialized)
            {
                return;
            }

            // GetFullPath resolves a relative path against the current directory. The folder is
            // created only when the path has a directory part.
            var directory = Path.GetDirectoryName(Path.GetFullPath(DatabasePath));
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync(cancellationToken);
            // WAL journal mode is stored in the database file, so it stays in effect for
            // connections opened later.
            await connection.ExecuteAsync("PRAGMA journal_mode=WAL;");
            await connection.ExecuteAsync("PRAGMA synchronous=NORMAL;");
            await connection.ExecuteAsync("PRAGMA foreign_keys=ON;");
            // Every statement in the script is conditional, so running it at each start is
            // harmless. The DROP statements remove the old notification queue from files that
            // still have it.
            await connection.ExecuteAsync(Schema);
            // Runs after the schema script, because CREATE TABLE IF NOT EXISTS leaves existing
            // tables with their old columns.
            await UpgradeAsync(connection);

            _initialized = true;
            _logger.LogInformation("База истории готова: {Path}", DatabasePath);
        }
        finally
        {
            _initLock.Release();
        }
    }

    // Добавление колонок в базы прежних версий: уже созданные таблицы
    // CREATE TABLE IF NOT EXISTS не меняет.
    private static async Task UpgradeAsync(SqliteConnection connection)
    {
        var jobStateColumns = (await connection.QueryAsync<string>(
            "SELECT name FROM pragma_table_info('job_state');")).ToList();
        // retry_after_failure_utc is not in the CREATE TABLE for job_state, so this ALTER adds it
        // to newly created files as well as old ones.
        if (!jobStateColumns.Contains("retry_after_failure_utc", StringComparer.Ordinal))
        {
            await connection.ExecuteAsync(
                "ALTER TABLE job_state ADD COLUMN retry_after_failure_utc TEXT NULL;");
        }

        var backupRunColumns = (await connection.QueryAsync<string>(
            "SELECT name FROM pragma_table_info('backup_runs');")).ToList();
        // storages_json is already in the CREATE TABLE, so this branch runs only for files made
        // before that column existed. SQLite accepts NOT NULL here because a default is given, and
        // existing rows get '[]'.
        if (!backupRunColumns.Contains("storages_json", StringComparer.Ordinal))
        {
            await connection.ExecuteAsync(
                "ALTER TABLE backup_runs ADD COLUMN storages_json TEXT NOT NULL DEFAULT '[]';");
        }
    }

    private sealed class DateTimeOffsetHandler : SqlMapper.TypeHandler<DateTimeOffset>
    {
        /// <summary>
        /// Converting to UTC before round-trip formatting writes one fixed-width text form with a
        /// +00:00 offset. The same instant therefore always gives the same text, and text order
        /// follows time order for the indexed date columns.
        /// </summary>
        public override void SetValue(IDbDataParameter parameter, DateTimeOffset value)
            => parameter.Value = value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

        /// <summary>
        /// Text is parsed with RoundtripKind, a DateTime is taken as UTC whatever its Kind, and any
        /// other type raises DataException.
        /// </summary>
        public override DateTimeOffset Parse(object value) => value switch
        {
            string text => DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            DateTime dateTime => new DateTimeOffset(DateTime.SpecifyKind(dateTime, DateTimeKind.Utc)),
            DateTimeOffset offset => offset,
            _ => throw new DataException($"Значение времени имеет неподдерживаемый тип {value.GetType().Name}: {value}")
        };
    }

    private sealed class NullableDateTimeOffsetHandler : SqlMapper.TypeHandler<DateTimeOffset?>
    {
        public override void SetValue(IDbDataParameter parameter, DateTimeOffset? value)
            => parameter.Value = value is { } offset
                ? offset.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)
                : DBNull.Value;

        /// <summary>
        /// Null and DBNull become null. Any other value is parsed by a new DateTimeOffsetHandler
        /// instance on each call.
        /// </summary>
        public override DateTimeOffset? Parse(object value)
            => value is null or DBNull ? null : new DateTimeOffsetHandler().Parse(value);
    }

    private sealed class GuidHandler : SqlMapper.TypeHandler<Guid>
    {
        public override void SetValue(IDbDataParameter parameter, Guid value)
            => parameter.Value = value.ToString("D");

        /// <summary>
        /// Guid.Parse accepts several text layouts and throws FormatException on malformed text.
        /// Types other than string and Guid raise DataException.
        /// </summary>
        public override Guid Parse(object value) => value switch
        {
            string text => Guid.Parse(text),
            Guid guid => guid,
            _ => throw new DataException($"Значение идентификатора имеет неподдерживаемый тип {value.GetType().Name}: {value}")
        };
    }

    private sealed class NullableGuidHandler : SqlMapper.TypeHandler<Guid?>
    {
        public override void SetValue(IDbDataParameter parameter, Guid? value)
            => parameter.Value = value is { } guid ? guid.ToString("D") : DBNull.Value;

        /// <summary>
        /// Null and DBNull become null. Any other value goes to a new GuidHandler instance.
        /// </summary>
        public override Guid? Parse(object value)
            => value is null or DBNull ? null : new GuidHandler().Parse(value);
    }

    #endregion
}
