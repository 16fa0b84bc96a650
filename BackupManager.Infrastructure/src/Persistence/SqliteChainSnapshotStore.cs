/*
 * Keeps, for each backup job, a head row holding the current chain id and update time, plus one
 * row per file already in that chain's copies with its size and modification time, and returns
 * them together as one snapshot with a path-keyed lookup. Each method opens its own connection
 * through SqliteDatabase, so the schema exists before any query runs. ReplaceAsync and MergeAsync
 * both go through one transactional write that upserts the file rows and then the head row.
 * Replace first clears the job's file rows; Merge keeps stored rows that are absent from the new
 * list.
 */
using BackupManager.Core.Abstractions;
using Dapper;

namespace BackupManager.Infrastructure.Persistence;

public sealed class SqliteChainSnapshotStore : IChainSnapshotStore
{
    private readonly SqliteDatabase _database;

    public SqliteChainSnapshotStore(SqliteDatabase database) => _database = database;

    /// <summary>
    /// Returns null whenever the job has no head row, even if file rows exist for it. The file rows
    /// come from a second query on the same connection.
    /// </summary>
    public async Task<ChainSnapshot?> GetAsync(Guid jobId, CancellationToken cancellationToken)
    {
        await using var connection = await _database.OpenAsync(cancellationToken);

        var head = await connection.QuerySingleOrDefaultAsync<SnapshotRow>(
            "SELECT chain_id, updated_utc FROM chain_snapshot WHERE job_id = @JobId;", new { JobId = jobId });
        if (head is null)
            return null;

        var rows = await connection.QueryAsync<FileRow>(
            "SELECT archive_path, size_bytes, modified_utc FROM chain_files WHERE job_id = @JobId;", new { JobId = jobId });

        // Keys compare case-insensitively, but the table's primary key compares paths exactly, so
        // two stored paths differing only in letter case make ToDictionary throw
        // ArgumentException.
        var files = rows.ToDictionary(
            r => r.archive_path,
            r => new ChainFileEntry(r.archive_path, r.size_bytes, r.modified_utc),
            StringComparer.OrdinalIgnoreCase);

        return new ChainSnapshot { JobId = jobId, ChainId = head.chain_id, UpdatedUtc = head.updated_utc, Files = files };
    }

    public Task ReplaceAsync(
        Guid jobId, Guid chainId, IReadOnlyList<ChainFileEntry> files, DateTimeOffset updatedUtc, CancellationToken cancellationToken)
        => WriteAsync(jobId, chainId, files, updatedUtc, clearFirst: true, cancellationToken);

    public Task MergeAsync(
        Guid jobId, Guid chainId, IReadOnlyList<ChainFileEntry> files, DateTimeOffset updatedUtc, CancellationToken cancellationToken)
        => WriteAsync(jobId, chainId, files, updatedUtc, clearFirst: false, cancellationToken);

    /// <summary>
    /// Clears both tables for the job in one command; a job with no rows is left unchanged without
    /// error.
    /// </summary>
    public async Task DeleteAsync(Guid jobId, CancellationToken cancellationToken)
    {
        await using var connection = await _database.OpenAsync(cancellationToken);
        await connection.ExecuteAsync(
            "DELETE FROM chain_files WHERE job_id = @JobId;\n" +
            "DELETE FROM chain_snapshot WHERE job_id = @JobId;",
            new { JobId = jobId });
    }

    /// <summary>
    /// Clear, file upserts and head upsert all run in one transaction, so a failure or cancellation
    /// before the commit leaves the previous snapshot intact. Example: stored files a and b, new
    /// list a. Merge updates a and keeps b, while Replace leaves only a. An empty list upserts no
    /// files, so Replace with an empty list keeps the head row and leaves no files.
    /// </summary>
    private async Task WriteAsync(
        Guid jobId, Guid chainId, IReadOnlyList<ChainFileEntry> files, DateTimeOffset updatedUtc, bool clearFirst, CancellationToken cancellationToken)
    {
        await using var connection = await _database.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        if (clearFirst)
        {
            await connection.ExecuteAsync(
                "DELETE FROM chain_files WHERE job_id = @JobId;", new { JobId = jobId }, transaction);
        }

        // Dapper runs this statement once for each element of the sequence. The conflict clause
        // turns a repeated path into an update of its size and time.
        await connection.ExecuteAsync(
            """
            INSERT INTO chain_files (job_id, archive_path, size_bytes, modified_utc)
            VALUES (@JobId, @ArchivePath, @SizeBytes, @LastWriteTimeUtc)
            ON CONFLICT(job_id, archive_path) DO UPDATE SET
                size_bytes   = excluded.size_bytes,
                modified_utc = excluded.modified_utc;
            """,
            files.Select(f => new { JobId = jobId, f.ArchivePath, f.SizeBytes, f.LastWriteTimeUtc }),
            transaction);

        // The head is written after the files. A job_id conflict updates the chain id and time in
        // place.
        await connection.ExecuteAsync(
            """
            INSERT INTO chain_snapshot (job_id, chain_id, updated_utc)
            VALUES (@JobId, @ChainId, @UpdatedUtc)
            ON CONFLICT(job_id) DO UPDATE SET
                chain_id    = excluded.chain_id,
                updated_utc = excluded.updated_utc;
            """,
            new { JobId = jobId, ChainId = chainId, UpdatedUtc = updatedUtc },
            transaction);

        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Property names match the SQL column names so Dapper can map result columns to them by name.
    /// </summary>
    private sealed class SnapshotRow
    {
        public Guid chain_id { get; init; }
        public DateTimeOffset updated_utc { get; init; }
    }

    private sealed class FileRow
    {
        public string archive_path { get; init; } = string.Empty;
        public long size_bytes { get; init; }
        public DateTimeOffset modified_utc { get; init; }
    }
}
