/*
 * Drives the SQLite stores against a real history.db in a temporary state folder; all tests share
 * one SqliteDatabase and one job id. The history test shows that saving a run with an existing
 * RunId overwrites it, that runs list newest first, and which runs count as successful. The other
 * tests cover job runtime state, including a job_state table created without the retry column, the
 * chain snapshot's replace and merge rules, and alert records keyed by string.
 */
using BackupManager.Core.Abstractions;
using BackupManager.Core.Model;
using BackupManager.Infrastructure.Configuration;
using BackupManager.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;

namespace BackupManager.Tests.Infrastructure;

/// <summary>Хранилища SQLite так, как их использует движок копирования.</summary>
public sealed class SqliteStoresTests : IDisposable
{
    /// <summary>
    /// Fixed instant that every timestamp is offset from, so expected values can be computed
    /// exactly.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2025, 1, 15, 10, 0, 0, TimeSpan.Zero);
    private static readonly CancellationToken None = CancellationToken.None;
    private readonly string _root = Directory.CreateTempSubdirectory("bm-sqlite-").FullName;
    private readonly SqliteDatabase _database;
    private readonly Guid _job = Guid.NewGuid();

    public SqliteStoresTests() => _database = new SqliteDatabase(Path.Combine(new AppPaths(_root).StateDirectory, "history.db"), NullLogger<SqliteDatabase>.Instance);

    public void Dispose()
    {
        // Microsoft.Data.Sqlite pools connections, and a pooled connection keeps history.db open;
        // clearing the pools first lets the folder be deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task History_keeps_runs_and_finds_the_last_success()
    {
        var history = new SqliteHistoryStore(_database);
        await history.InitializeAsync(None);
        var running = Run(BackupStatus.Running, 0);
        await history.SaveBackupRunAsync(running, None);
        var warned = running with
        {
            Status = BackupStatus.CompletedWithWarnings, CompletedAtUtc = T0.AddMinutes(5), BackupType = BackupType.Incremental,
            ArchiveFileName = "copy.zip", Warnings = ["файл занят"], Storages = [new StorageDelivery()], ErrorCategory = ErrorCategory.Input,
        };
        // Same RunId as the running record, so this overwrites it instead of adding a row: the
        // read below finds the warning fields, not the Running status.
        await history.SaveBackupRunAsync(warned, None);
        await history.SaveBackupRunAsync(Run(BackupStatus.Success, -60), None);
        await history.SaveBackupRunAsync(Run(BackupStatus.Failed, 60), None);

        var stored = await history.GetBackupRunAsync(running.RunId, None);
        Assert.Equal((BackupStatus.CompletedWithWarnings, BackupType.Incremental, ErrorCategory.Input, "файл занят", 1),
            (stored!.Status, stored.BackupType, stored.ErrorCategory, stored.Warnings.Single(), stored.Storages.Count));
        Assert.Equal(T0.AddMinutes(5), stored.CompletedAtUtc);
        // Traced through the four saved runs: the Success run started at T0 minus 60 minutes and
        // the warned run at T0. Getting the warned run back shows that CompletedWithWarnings
        // counts as successful and that the newer run wins. The Failed run at T0 plus 60 does not
        // count.
        Assert.Equal(running.RunId, (await history.GetLastSuccessfulRunAsync(_job, None))!.RunId);
        Assert.Equal(BackupStatus.Failed, (await history.GetLastRunAsync(_job, None))!.Status);
        // Newest first: Failed (started at +60 min), then the warned run (0), then Success (−60
        // min).
        Assert.Equal([BackupStatus.Failed, BackupStatus.CompletedWithWarnings, BackupStatus.Success],
            (await history.GetBackupRunsAsync(_job, 10, None)).Select(r => r.Status));
        // Run gives a Success record a null ArchiveFileName, so only the warned run, with
        // copy.zip, qualifies.
        Assert.Single(await history.GetSuccessfulRunsWithArchiveAsync(_job, None));
    }

    [Fact]
    public async Task Job_state_is_saved_and_an_old_database_gets_its_new_column()
    {
        // Creates job_state with only the four listed columns, none of them for
        // RetryAfterFailureUtc; the store has to add that column itself for the round trip below
        // to work.
        await using (var old = new SqliteConnection($"Data Source={_database.DatabasePath}"))
        {
            await old.OpenAsync();
            await using var create = old.CreateCommand();
            create.CommandText = "CREATE TABLE job_state (job_id TEXT PRIMARY KEY, schedule_processed_up_to_utc TEXT NULL, last_missed_notified_for_utc TEXT NULL, last_scheduled_run_utc TEXT NULL);";
            await create.ExecuteNonQueryAsync();
        }

        var states = new SqliteJobStateStore(_database);
        Assert.Null(await states.GetAsync(_job, None));
        var state = new JobRuntimeState { JobId = _job, ScheduleProcessedUpToUtc = T0, RetryAfterFailureUtc = T0.AddHours(1) };
        await states.SaveAsync(state, None);
        Assert.Equal(state, await states.GetAsync(_job, None));
        // Saving null over a set value must clear it, not keep the earlier time.
        await states.SaveAsync(state with { RetryAfterFailureUtc = null }, None);
        Assert.Equal(state with { RetryAfterFailureUtc = null }, (await states.GetAllAsync(None)).Single());
    }

    [Fact]
    public async Task Chain_snapshot_is_replaced_merged_and_deleted()
    {
        var chains = new SqliteChainSnapshotStore(_database);
        var (chain, next) = (Guid.NewGuid(), Guid.NewGuid());
        await chains.ReplaceAsync(_job, chain, [Entry("Docs/a.txt", 1), Entry("Docs/b.txt", 2)], T0, None);
        // The merge keeps a, overwrites b's size from 2 to 20 and adds c; UpdatedUtc becomes the
        // merge's time.
        await chains.MergeAsync(_job, chain, [Entry("Docs/b.txt", 20), Entry("Docs/c.txt", 3)], T0.AddHours(1), None);

        var merged = await chains.GetAsync(_job, None);
        Assert.Equal((chain, T0.AddHours(1)), (merged!.ChainId, merged.UpdatedUtc));
        // Finding a.txt under the key docs/A.TXT shows that file keys compare without regard to
        // case.
        Assert.Equal([1L, 20L, 3L], new[] { "docs/A.TXT", "Docs/b.txt", "Docs/c.txt" }.Select(p => merged.Files[p].SizeBytes));

        // Replace with a new chain id drops every earlier entry, leaving only d.txt.
        await chains.ReplaceAsync(_job, next, [Entry("Docs/d.txt", 4)], T0.AddDays(1), None);
        Assert.Equal(["Docs/d.txt"], (await chains.GetAsync(_job, None))!.Files.Keys);
        await chains.DeleteAsync(_job, None);
        Assert.Null(await chains.GetAsync(_job, None));
    }

    [Fact]
    public async Task Alert_state_is_kept_updated_and_removed()
    {
        var alerts = new SqliteAlertStateStore(_database);
        var alert = new AlertRecord { Key = "job:" + _job, State = AlertState.Active, Reason = "нет копий", FirstDetectedUtc = T0, RunId = Guid.NewGuid() };
        await alerts.SaveAsync(alert, None);
        // A second save with the same Key overwrites the first, so one record remains, with
        // LastSentUtc set.
        await alerts.SaveAsync(alert with { LastSentUtc = T0.AddHours(1) }, None);

        Assert.Equal(alert with { LastSentUtc = T0.AddHours(1) }, await alerts.GetAsync(alert.Key, None));
        Assert.Single(await alerts.GetAllAsync(None));
        await alerts.DeleteAsync(alert.Key, None);
        Assert.Null(await alerts.GetAsync(alert.Key, None));
    }

    /// <summary>
    /// Each run starts at T0 plus the given minutes. A Running run has no completion time, a
    /// Success run has no archive name, and every other run uses x.zip.
    /// </summary>
    private BackupRunRecord Run(BackupStatus status, int minutes) => new()
    {
        RunId = Guid.NewGuid(), JobId = _job, JobName = "Документы", StartedAtUtc = T0.AddMinutes(minutes), Status = status,
        CompletedAtUtc = status == BackupStatus.Running ? null : T0.AddMinutes(minutes + 1), ArchiveFileName = status == BackupStatus.Success ? null : "x.zip",
    };

    private static ChainFileEntry Entry(string path, long size) => new(path, size, T0);
}
