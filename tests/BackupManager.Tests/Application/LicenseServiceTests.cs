/*
 * Runs LicenseService over a temporary AppPaths folder, with real JSON job storage, a real report
 * outbox, fixed hardware facts and an online client. The tests check which jobs the free edition
 * refuses and that an entered key is not accepted. Each test instance gets its own temp folder,
 * which Dispose deletes. Jobs are saved to the repository before each check; the job-count test
 * depends on the stored jobs.
 */
using BackupManager.Application.Licensing;
using BackupManager.Application.Reporting;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Licensing;
using BackupManager.Core.Model;
using BackupManager.Infrastructure.Configuration;
using BackupManager.Infrastructure.Licensing;
using Microsoft.Extensions.Logging.Abstractions;

namespace BackupManager.Tests.Application;

/// <summary>Бесплатная редакция: какие задания она не выполняет, и ключ не принимается.</summary>
public sealed class LicenseServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("bm-license-").FullName;
    private readonly JsonJobRepository _jobs;
    private readonly LicenseService _license;

    public LicenseServiceTests()
    {
        var paths = new AppPaths(_root);
        _jobs = new JsonJobRepository(paths, NullLogger<JsonJobRepository>.Instance);
        _license = new LicenseService(paths, new TwoFacts(), new LicenseOnlineClient(), _jobs,
            new ReportOutbox(paths, TimeProvider.System, NullLogger<ReportOutbox>.Instance), TimeProvider.System, NullLogger<LicenseService>.Instance);
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Each row changes the basic FTP file job in one way and gives a fragment of the expected
    /// refusal; null means the job is allowed.
    /// </summary>
    public static TheoryData<Func<BackupJob, BackupJob>, string?> Jobs => new()
    {
        { job => job, null },
        { job => job with { Storage = job.Storage with { Kind = StorageKind.S3 } }, "Хранилище S3 — в полной версии" },
        { job => job with { AdditionalStorages = [job.Storage] }, "одно хранилище" },
        { job => job with { Kind = JobKind.Databases, Database = new DatabaseSource { Server = "db" } }, "Копии баз данных" },
    };

    [Theory]
    [MemberData(nameof(Jobs))]
    public async Task Free_edition_runs_only_simple_file_jobs(Func<BackupJob, BackupJob> change, string? refusal)
    {
        var job = change(JobTransferTests.FilesJob("Задание"));
        await _jobs.SaveAsync(job, CancellationToken.None);

        var problem = await _license.CheckJobAsync(job, AppSettings.Default, CancellationToken.None);

        if (refusal is null) Assert.Null(problem);
        else Assert.Contains(refusal, problem);
    }

    [Fact]
    public async Task Free_edition_refuses_a_fourth_job_and_an_entered_key()
    {
        // Four jobs are stored: the third is still allowed and the fourth is refused, so the limit
        // is three.
        var jobs = Enumerable.Range(1, 4).Select(i => JobTransferTests.FilesJob("Задание " + i, StorageKind.NetworkShare)).ToList();
        foreach (var job in jobs)
            await _jobs.SaveAsync(job, CancellationToken.None);

        Assert.Null(await _license.CheckJobAsync(jobs[2], AppSettings.Default, CancellationToken.None));
        Assert.Contains("не больше трёх", await _license.CheckJobAsync(jobs[3], AppSettings.Default, CancellationToken.None));

        // Even a well-formed key is refused in the free edition, and the returned license stays
        // free with CanBackup false.
        var key = await _license.SetKeyAsync("DRX1-AAAA-BBBB-CCCC", CancellationToken.None);
        Assert.False(key.Accepted);
        Assert.Contains("Ключ не принят", key.Message);
        Assert.True(key.License is { IsFreeEdition: true, CanBackup: false });
        // The machine code is four groups of five uppercase hex digits joined by dashes.
        Assert.Matches("^[0-9A-F]{5}(-[0-9A-F]{5}){3}$", key.License.MachineCode);
    }

    /// <summary>
    /// Fixed board and cpu readings give the service the same hardware input on every run.
    /// </summary>
    private sealed class TwoFacts : IHardwareFacts
    {
        public HardwareReading Read() => new(new HardwareFacts([new("board", "B-1"), new("cpu", "C-1")]), true);
    }
}
