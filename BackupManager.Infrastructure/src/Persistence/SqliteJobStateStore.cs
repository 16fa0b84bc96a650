/*
 * Stores each job's scheduling and retry timestamps in the job_state table, with one row per job
 * ID. SaveAsync upserts the whole row, while GetAsync and GetAllAsync read rows back through
 * JobStateRow, whose property names match the columns.
 */
using BackupManager.Core.Abstractions;
using Dapper;

namespace BackupManager.Infrastructure.Persistence;

/// <summary>Состояние расписания и повторов для каждого задания в SQLite.</summary>
public sealed class SqliteJobStateStore(SqliteDatabase database) : IJobStateStore
{
    /// <summary>
    /// The null-forgiving operator hides the fact that a job with no stored row yields null here,
    /// even though the return type is non-nullable.
    /// </summary>
    public async Task<JobRuntimeState> GetAsync(Guid jobId, CancellationToken cancellationToken)
    {
        await using var connection = await database.OpenAsync(cancellationToken);
        var row = await connection.QuerySingleOrDefaultAsync<JobStateRow>(
            "SELECT * FROM job_state WHERE job_id = @JobId;", new { JobId = jobId });
        return row?.ToRecord()!;
    }

    /// <summary>
    /// Every timestamp column is overwritten on conflict, so a property left null in state clears
    /// the stored value.
    /// </summary>
    public async Task SaveAsync(JobRuntimeState state, CancellationToken cancellationToken)
    {
        await using var connection = await database.OpenAsync(cancellationToken);
        const string sql = """
            INSERT INTO job_state (
                job_id, schedule_processed_up_to_utc, last_missed_notified_for_utc, last_scheduled_run_utc,
                retry_after_failure_utc)
            VALUES (@JobId, @ScheduleProcessedUpToUtc, @LastMissedNotifiedForUtc, @LastScheduledRunUtc,
                    @RetryAfterFailureUtc)
            ON CONFLICT(job_id) DO UPDATE SET
                schedule_processed_up_to_utc = excluded.schedule_processed_up_to_utc,
                last_missed_notified_for_utc = excluded.last_missed_notified_for_utc,
                last_scheduled_run_utc       = excluded.last_scheduled_run_utc,
                retry_after_failure_utc      = excluded.retry_after_failure_utc;
            """;
        await connection.ExecuteAsync(sql, new
        {
            state.JobId,
            state.ScheduleProcessedUpToUtc,
            state.LastMissedNotifiedForUtc,
            state.LastScheduledRunUtc,
            state.RetryAfterFailureUtc
        });
    }

    /// <summary>
    /// The query has no ORDER BY, so the order of the returned states is not fixed.
    /// </summary>
    public async Task<IReadOnlyList<JobRuntimeState>> GetAllAsync(CancellationToken cancellationToken)
    {
        await using var connection = await database.OpenAsync(cancellationToken);
        var rows = await connection.QueryAsync<JobStateRow>("SELECT * FROM job_state;");
        return rows.Select(r => r.ToRecord()).ToList();
    }

    /// <summary>
    /// The property names mirror the job_state columns so that Dapper can map SELECT * by name.
    /// </summary>
    private sealed class JobStateRow
    {
        public Guid job_id { get; init; }
        public DateTimeOffset? schedule_processed_up_to_utc { get; init; }
        public DateTimeOffset? last_missed_notified_for_utc { get; init; }
        public DateTimeOffset? last_scheduled_run_utc { get; init; }
        public DateTimeOffset? retry_after_failure_utc { get; init; }

        public JobRuntimeState ToRecord() => new()
        {
            JobId = job_id,
            ScheduleProcessedUpToUtc = schedule_processed_up_to_utc,
            LastMissedNotifiedForUtc = last_missed_notified_for_utc,
            LastScheduledRunUtc = last_scheduled_run_utc,
            RetryAfterFailureUtc = retry_after_failure_utc
        };
    }
}
