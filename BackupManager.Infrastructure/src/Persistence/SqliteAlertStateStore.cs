/*
 * Keeps alert records in the alert_state table, one row per key, and opens a new connection from
 * SqliteDatabase for each call. Records go in through SaveAsync and come back through AlertRow,
 * which converts column values into AlertRecord.
 */
using BackupManager.Core.Abstractions;
using BackupManager.Core.Model;
using Dapper;
using Microsoft.Data.Sqlite;

namespace BackupManager.Infrastructure.Persistence;

/// <summary>Durable alert memory. Survives service restart.</summary>
public sealed class SqliteAlertStateStore : IAlertStateStore
{
    private readonly SqliteDatabase _database;

    public SqliteAlertStateStore(SqliteDatabase database) => _database = database;

    public async Task<AlertRecord?> GetAsync(string alertKey, CancellationToken cancellationToken)
    {
        await using var connection = await _database.OpenAsync(cancellationToken);
        var row = await connection.QuerySingleOrDefaultAsync<AlertRow>(
            "SELECT * FROM alert_state WHERE key = @Key;", new { Key = alertKey });
        // QuerySingleOrDefault returns null when no row matches, so an unknown key yields null.
        // The ON CONFLICT(key) upsert requires a unique key, so at most one row can match.
        return row?.ToRecord();
    }

    public async Task SaveAsync(AlertRecord record, CancellationToken cancellationToken)
    {
        await using var connection = await _database.OpenAsync(cancellationToken);
        // An upsert: a new key inserts a row, and an existing key has every column overwritten,
        // first_detected_utc included, so the caller must pass the original detection time to keep
        // it. State is stored as its integer value.
        await connection.ExecuteAsync(
            """
            INSERT INTO alert_state (key, state, reason, first_detected_utc, last_sent_utc, run_id)
            VALUES (@Key, @State, @Reason, @FirstDetectedUtc, @LastSentUtc, @RunId)
            ON CONFLICT(key) DO UPDATE SET
                state              = excluded.state,
                reason             = excluded.reason,
                first_detected_utc = excluded.first_detected_utc,
                last_sent_utc      = excluded.last_sent_utc,
                run_id             = excluded.run_id;
            """,
            new
            {
                record.Key,
                State = (int)record.State,
                record.Reason,
                record.FirstDetectedUtc,
                record.LastSentUtc,
                record.RunId
            });
    }

    public async Task DeleteAsync(string alertKey, CancellationToken cancellationToken)
    {
        await using var connection = await _database.OpenAsync(cancellationToken);
        // Deleting an absent key changes nothing and raises no error.
        await connection.ExecuteAsync("DELETE FROM alert_state WHERE key = @Key;", new { Key = alertKey });
    }

    public async Task<IReadOnlyList<AlertRecord>> GetAllAsync(CancellationToken cancellationToken)
    {
        await using var connection = await _database.OpenAsync(cancellationToken);
        // There is no ORDER BY, so rows come back in whatever order SQLite returns them.
        var rows = await connection.QueryAsync<AlertRow>("SELECT * FROM alert_state;");
        return rows.Select(r => r.ToRecord()).ToList();
    }

    // Dapper maps row columns to these properties by name (first_detected_utc -> property of the same name).
    private sealed class AlertRow
    {
        public string key { get; init; } = string.Empty;
        public int state { get; init; }
        public string reason { get; init; }
        public DateTimeOffset first_detected_utc { get; init; }
        public DateTimeOffset? last_sent_utc { get; init; }
        public Guid? run_id { get; init; }

        /// <summary>
        /// The stored integer is cast back to AlertState without a range check, so it must match
        /// the enum values used when saving.
        /// </summary>
        public AlertRecord ToRecord() => new()
        {
            Key = key,
            State = (AlertState)state,
            Reason = reason,
            FirstDetectedUtc = first_detected_utc,
            LastSentUtc = last_sent_utc,
            RunId = run_id
        };
    }
}
