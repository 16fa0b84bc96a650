/*
 * Full scenarios against the shared service through the pipe client: a files job to a local
 * folder, an encrypted job to an FTP server, and scheduled jobs across a service restart. Runs are
 * started by call or by the scheduler. They are then observed by polling history, active
 * operations and restore history through WaitForAsync, since the calls return before the work
 * finishes. Each test clears the job list at start and end, and writes only into uniquely named
 * folders under the fixture root.
 */
using System.IO.Compression;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Ipc;
using BackupManager.Core.Model;
using BackupManager.Infrastructure.Ipc;
using Microsoft.Extensions.DependencyInjection;

namespace BackupManager.Tests.Service;

/// <summary>Копирование, восстановление, проверка и отмена через канал; расписание и хранение копий в самой службе.</summary>
[Collection(ServiceCollection.Name)]
public sealed class ServiceRunTests(ServiceFixture service)
{
    private static readonly CancellationToken None = CancellationToken.None;
    private BackupManagerServiceClient Client => service.Client;

    [Fact]
    public async Task Files_job_to_a_folder_runs_incrementally_restores_verifies_and_cancels()
    {
        await ClearJobsAsync();
        var source = Folder("source");
        var storage = Folder("storage");
        File.WriteAllText(Path.Combine(source, "a.txt"), "первая версия");
        Directory.CreateDirectory(Path.Combine(source, "sub"));
        File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "вложенный файл");
        File.WriteAllBytes(Path.Combine(source, "big.bin"), RandomBytes(40));
        // The job's Type is Incremental, yet the first run is still expected to be Full; only the
        // second run is Incremental.
        var job = ServiceCallsTests.FilesJob("Папка", source, storage) with { Type = BackupType.Incremental };
        await Client.SaveJobAsync(job, None);

        // Первый запуск: ход виден в активных операциях, итог — полная копия на хранилище, журнал запуска читается.
        Assert.True((await Client.RunJobAsync(job.Id, None)).Started);
        // Waits until the operation reports at least one step. Its OperationId equals the RunId of
        // the run it performs, which the next line relies on.
        var operation = await WaitForAsync(async () => (await Client.GetActiveOperationsAsync(None))
            .FirstOrDefault(o => o.Title == job.Name && o.Steps.Count > 0));
        Assert.Equal(ActiveOperationKind.Backup, operation.Kind);
        var full = await FinishedRunAsync(job.Id, r => r.RunId == operation.OperationId);
        Assert.Equal(BackupStatus.Success, full.Status);
        Assert.Equal(BackupType.Full, full.BackupType);
        // The archive name from history is searched for at any depth under the storage folder, and
        // exactly one match is required.
        var fullArchive = Assert.Single(Directory.GetFiles(storage, full.ArchiveFileName!, SearchOption.AllDirectories));

        // Второй запуск — копия изменений; журнал первого запуска — только его строки.
        File.WriteAllText(Path.Combine(source, "a.txt"), "вторая версия");
        File.WriteAllText(Path.Combine(source, "c.txt"), "новый файл");
        var incremental = await RunAsync(job.Id);
        Assert.Equal((BackupStatus.Success, BackupType.Incremental), (incremental.Status, incremental.BackupType));
        var log = await Client.GetRunLogAsync(full.RunId, 500, None);
        Assert.Contains(log, line => line.Contains(full.RunId.ToString()));
        Assert.DoesNotContain(log, line => line.Contains(incremental.RunId.ToString()));

        // Список копий, проверка последней, восстановление цепочки в новую папку.
        var backups = await Client.ListRemoteBackupsAsync(job.Id, 0, None);
        Assert.Equal(2, backups.Count);
        var latest = backups.Single(b => b.FileName == incremental.ArchiveFileName);
        var check = await Client.VerifyBackupAsync(job.Id, latest.RemotePath, latest.Sha256, true, 0, None);
        Assert.True(check.Success, check.Summary);
        // Restoring the incremental copy must yield every source file byte for byte, including the
        // second version of a.txt and the new c.txt.
        var restored = await RestoreAsync(new RestoreCommand { JobId = job.Id, RemoteArchivePath = latest.RemotePath });
        Assert.Equal(RestoreStatus.Succeeded, restored.Status);
        AssertSameFiles(source, restored.DestinationPath);

        // Восстановление из архива на диске службы: полная копия — первая версия файла.
        var fromFile = await RestoreAsync(new RestoreCommand { LocalArchivePath = fullArchive });
        Assert.Equal(RestoreStatus.Succeeded, fromFile.Status);
        // FindRestored is used because the restored file may lie at any depth under the
        // destination.
        Assert.Equal("первая версия", File.ReadAllText(FindRestored(fromFile.DestinationPath, "a.txt")));
        Assert.Empty(Directory.GetFiles(fromFile.DestinationPath, "c.txt", SearchOption.AllDirectories));

        // Запись, которую не открыть (неизвестный метод сжатия), оставляет на месте файл, который заменила бы.
        var broken = Path.Combine(service.Root, "broken.zip");
        using (var zip = ZipFile.Open(broken, ZipArchiveMode.Create))
        using (var entry = new StreamWriter(zip.CreateEntry("Docs/a.txt").Open()))
            entry.Write("из архива");
        var bytes = File.ReadAllBytes(broken);
        bytes[8] = bytes[bytes.AsSpan().IndexOf("PK\u0001\u0002"u8) + 10] = 12;
        File.WriteAllBytes(broken, bytes);
        var kept = Folder("kept");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(kept, "Docs")).FullName, "a.txt"), "уже на месте");
        // Restored into the existing kept folder with Overwrite on; the run must not succeed, and
        // Docs/a.txt must keep its earlier text.
        Assert.NotEqual(RestoreStatus.Succeeded, (await RestoreAsync(new RestoreCommand { LocalArchivePath = broken, Overwrite = true }, kept)).Status);
        Assert.Equal("уже на месте", File.ReadAllText(Path.Combine(kept, "Docs", "a.txt")));

        // Долгий запуск отменяется; повторный запуск, пока он идёт, отклоняется.
        File.WriteAllBytes(Path.Combine(source, "huge.bin"), RandomBytes(300));
        Assert.True((await Client.RunJobAsync(job.Id, None)).Started);
        var running = await WaitForAsync(async () => (await Client.GetActiveOperationsAsync(None))
            .FirstOrDefault(o => o.Title == job.Name && o.Steps.Count > 0));
        Assert.False((await Client.RunJobAsync(job.Id, None)).Started);
        Assert.True(await Client.CancelAsync(running.OperationId, None));
        Assert.Equal(BackupStatus.Cancelled, (await FinishedRunAsync(job.Id, r => r.RunId == running.OperationId)).Status);
        // Waits until no operation is active; the empty string is only a non-null marker that ends
        // WaitForAsync.
        await WaitForAsync(async () => (await Client.GetActiveOperationsAsync(None)).Count == 0 ? "" : null);
        // Cancelling an operation that has already finished returns false.
        Assert.False(await Client.CancelAsync(running.OperationId, None));
        await ClearJobsAsync();
    }

    [Fact]
    public async Task Encrypted_ftp_job_keeps_its_copies_and_restores_only_with_its_password()
    {
        await ClearJobsAsync();
        var source = Folder("ftp-source");
        File.WriteAllText(Path.Combine(source, "отчёт.txt"), "секретные данные");
        File.WriteAllBytes(Path.Combine(source, "data.bin"), RandomBytes(1));
        var storage = new StorageTarget
        {
            Kind = StorageKind.Ftp, Host = "127.0.0.1", Port = TestServers.Port("BM_FTP_PORT"),
            Username = TestServers.Get("BM_FTP_USER"), PasswordSecretId = $"ftp.password.{Guid.NewGuid():N}",
            RemoteRootPath = $"/service-{Guid.NewGuid():N}", ConnectTimeout = TimeSpan.FromSeconds(5),
        };
        // The FTP target replaces FilesJob's folder storage; the archive secret and KeepLastCount
        // of 2 apply to this job only.
        var job = ServiceCallsTests.FilesJob("Шифрованное", source, "") with
        {
            Storage = storage,
            ArchivePasswordSecretId = $"archive.password.{Guid.NewGuid():N}",
            Retention = new RetentionSettings { KeepLastCount = 2 },
        };
        // Both secrets are stored before the job is saved and run.
        await Client.SetSecretAsync(storage.PasswordSecretId, TestServers.Get("BM_FTP_PASSWORD"), None);
        await Client.SetSecretAsync(job.ArchivePasswordSecretId, "архивный-пароль", None);
        await Client.SaveJobAsync(job, None);

        // Хранилище отвечает; недоступный адрес — отказ с шагами проверки.
        Assert.True((await Client.TestStorageAsync(job.Id, None)).Success);
        // The same target with port 9 must fail, with at least one reported step starting with ✖.
        var unreachable = await Client.TestStorageTargetAsync(storage with { Port = 9 }, None);
        Assert.False(unreachable.Success);
        Assert.Contains(unreachable.Steps, step => step.StartsWith('✖'));

        // Три полные копии, хранится две.
        for (var i = 0; i < 3; i++)
        {
            Assert.Equal(BackupStatus.Success, (await RunAsync(job.Id)).Status);
            // Spaces the runs more than a second apart, so their copies get distinct creation
            // times for MaxBy below.
            await Task.Delay(1100);
        }

        var backups = await Client.ListRemoteBackupsAsync(job.Id, 0, None);
        // Three successful runs with KeepLastCount 2 leave two copies on the server.
        Assert.Equal(2, backups.Count);
        var latest = backups.MaxBy(b => b.CreatedAt)!;

        // The command carries no ArchivePassword, yet the restore of the job's own copy succeeds;
        // a wrong password given explicitly makes it fail.
        var restored = await RestoreAsync(new RestoreCommand { JobId = job.Id, RemoteArchivePath = latest.RemotePath });
        Assert.Equal(RestoreStatus.Succeeded, restored.Status);
        AssertSameFiles(source, restored.DestinationPath);
        var wrong = await RestoreAsync(new RestoreCommand { JobId = job.Id, RemoteArchivePath = latest.RemotePath, ArchivePassword = "не-тот" });
        Assert.Equal(RestoreStatus.Failed, wrong.Status);
        await ClearJobsAsync();
    }

    [Fact]
    public async Task Scheduler_runs_a_due_job_on_a_tick_and_handles_runs_missed_while_stopped_as_the_job_says()
    {
        await ClearJobsAsync();
        var source = Folder("scheduled-source");
        File.WriteAllText(Path.Combine(source, "plan.txt"), "по расписанию");
        var now = DateTimeOffset.Now;
        // Daily slot two minutes in the past. With now at 10:00 the slot is 09:58, and
        // processed-up-to is set below to 09:55. The slot falls in that gap, so startup treats it
        // as missed.
        var daily = new ScheduleDefinition { Kind = ScheduleKind.Daily, TimeOfDay = now.AddMinutes(-2).TimeOfDay };
        BackupJob Scheduled(string name, bool runMissed) => ServiceCallsTests.FilesJob(name, source, Folder("scheduled-storage")) with
        {
            Schedule = daily with { RunMissed = runMissed },
        };
        var runMissed = Scheduled("Догоняющее", true);
        var skipMissed = Scheduled("Пропускающее", false);
        var interrupted = Scheduled("Прерванное", false);
        foreach (var job in new[] { runMissed, skipMissed, interrupted })
            await Client.SaveJobAsync(job, None);
        var settings = await Client.GetSettingsAsync(None);
        // A one-second tick makes the scheduler check often enough for the waits below; the
        // original settings are saved back at the end.
        await Client.SaveSettingsAsync(settings with { Scheduler = settings.Scheduler with { TickInterval = TimeSpan.FromSeconds(1) } }, None);

        // Пока служба стояла, время запуска прошло: при старте одно задание копирует, другое только отмечает пропуск;
        // плановый запуск, оборванный остановкой, отмечается неудачным и досдаётся.
        var before = now.UtcDateTime.AddMinutes(-5);
        // This record has Running status and a ScheduledForUtc, the kind of run that startup is
        // expected to mark as failed and retry.
        var broken = new BackupRunRecord { RunId = Guid.NewGuid(), JobId = interrupted.Id, StartedAtUtc = before, ScheduledForUtc = before, Status = BackupStatus.Running };
        // The hook runs after the new host is built but before it starts. The states and the
        // broken run are therefore in the stores when startup handles missed slots.
        await service.RestartAsync(async services =>
        {
            var states = services.GetRequiredService<IJobStateStore>();
            foreach (var job in new[] { runMissed, skipMissed })
                await states.SaveAsync(new JobRuntimeState { JobId = job.Id, ScheduleProcessedUpToUtc = before }, None);
            await services.GetRequiredService<IHistoryStore>().SaveBackupRunAsync(broken, None);
        });
        // Any finished run other than the broken one is the retry.
        var retried = await FinishedRunAsync(interrupted.Id, r => r.RunId != broken.RunId);
        Assert.Equal(BackupStatus.Success, retried.Status);
        var marked = (await Client.GetBackupHistoryAsync(interrupted.Id, 10, None)).Single(r => r.RunId == broken.RunId);
        Assert.Equal((BackupStatus.Failed, ErrorCategory.Cancelled), (marked.Status, marked.ErrorCategory));
        var caughtUp = await FinishedRunAsync(runMissed.Id);
        Assert.Equal(BackupStatus.Success, caughtUp.Status);
        Assert.NotNull(caughtUp.ScheduledForUtc);
        var skipped = await service.Get<IJobStateStore>().GetAsync(skipMissed.Id, None);
        // Both jobs share the daily slot, so the skipping job records as notified the same slot
        // the catching-up job ran for.
        Assert.Equal(caughtUp.ScheduledForUtc, skipped!.LastMissedNotifiedForUtc);
        Assert.Empty(await Client.GetBackupHistoryAsync(skipMissed.Id, 10, None));

        // Задание, чей срок наступил, запускает очередной проход планировщика.
        await Client.DeleteJobAsync(skipMissed.Id, None);
        var due = Scheduled("Плановое", false);
        // The state is saved before the job, so when the job appears its processed-up-to already
        // lies before the slot, and the next tick runs it.
        await service.Get<IJobStateStore>().SaveAsync(new JobRuntimeState { JobId = due.Id, ScheduleProcessedUpToUtc = before }, None);
        await Client.SaveJobAsync(due, None);
        var ticked = await FinishedRunAsync(due.Id);
        // The tick's run carries the same scheduled slot as the caught-up run, and the state
        // records that slot as LastScheduledRunUtc.
        Assert.Equal((BackupStatus.Success, caughtUp.ScheduledForUtc), (ticked.Status, ticked.ScheduledForUtc));
        Assert.Equal(caughtUp.ScheduledForUtc, (await service.Get<IJobStateStore>().GetAsync(due.Id, None))!.LastScheduledRunUtc);
        await Client.SaveSettingsAsync(settings, None);
        await ClearJobsAsync();
    }

    /// <summary>
    /// A new uniquely named folder under the fixture root, so repeated runs and tests never share
    /// files.
    /// </summary>
    private string Folder(string name) => Directory.CreateDirectory(Path.Combine(service.Root, $"{name}-{Guid.NewGuid():N}")).FullName;

    private static byte[] RandomBytes(int megabytes)
    {
        // megabytes << 20 is megabytes × 1,048,576 bytes; 40 gives 41,943,040.
        var bytes = new byte[megabytes << 20];
        Random.Shared.NextBytes(bytes);
        return bytes;
    }

    /// <summary>Бесплатная редакция выполняет не больше трёх заданий, а служба у тестов одна: каждый тест начинает с пустого списка.</summary>
    private async Task ClearJobsAsync()
    {
        foreach (var job in await Client.GetJobsAsync(None))
            await Client.DeleteJobAsync(job.JobId, None);
    }

    /// <summary>
    /// Polls probe every 20 ms until it returns non-null. The deadline is checked only after a null
    /// result, so a late success still counts, and a miss after the deadline fails the test.
    /// </summary>
    private static async Task<T> WaitForAsync<T>(Func<Task<T?>> probe, int seconds = 120) where T : class
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            if (await probe() is { } found)
                return found;
            Assert.True(DateTime.UtcNow < deadline, "Не дождались");
            await Task.Delay(20);
        }
    }

    /// <summary>Законченный запуск задания, какой подходит (по умолчанию любой).</summary>
    private Task<BackupRunRecord> FinishedRunAsync(Guid jobId, Func<BackupRunRecord, bool>? which = null) => WaitForAsync(async () =>
        (await Client.GetBackupHistoryAsync(jobId, 50, None)).FirstOrDefault(r =>
            (which?.Invoke(r) ?? true) && r.Status is not (BackupStatus.Running or BackupStatus.Queued)));

    /// <summary>
    /// Run ids already in history are collected before the start, so only the run started here can
    /// end the wait; otherwise an earlier finished run would match at once.
    /// </summary>
    private async Task<BackupRunRecord> RunAsync(Guid jobId)
    {
        var known = (await Client.GetBackupHistoryAsync(jobId, 50, None)).Select(r => r.RunId).ToHashSet();
        Assert.True((await Client.RunJobAsync(jobId, None)).Started);
        return await WaitForAsync(async () => (await Client.GetBackupHistoryAsync(jobId, 50, None)).FirstOrDefault(r =>
            !known.Contains(r.RunId) && r.Status is not (BackupStatus.Running or BackupStatus.Queued)));
    }

    /// <summary>Восстановление в новую папку; итог — его строка в истории восстановлений.</summary>
    private async Task<RestoreRecord> RestoreAsync(RestoreCommand command, string? destination = null)
    {
        // The result is found in restore history by DestinationPath, so each restore needs a
        // destination of its own; a new folder name is made unless one is given.
        destination ??= Path.Combine(service.Root, $"restored-{Guid.NewGuid():N}");
        Assert.True((await Client.StartRestoreAsync(command with { DestinationPath = destination }, None)).Started);
        // Any status other than Running ends the wait, whether success or failure; only the latest
        // 50 rows are searched.
        return await WaitForAsync(async () => (await Client.GetRestoreHistoryAsync(50, None))
            .FirstOrDefault(r => r.DestinationPath == destination && r.Status != RestoreStatus.Running));
    }

    /// <summary>
    /// Matches on separator plus relative path, so the file may lie at any depth under destination,
    /// but exactly one file may match.
    /// </summary>
    private static string FindRestored(string destination, string relative) =>
        Assert.Single(Directory.GetFiles(destination, "*", SearchOption.AllDirectories),
            f => f.EndsWith(Path.DirectorySeparatorChar + relative, StringComparison.Ordinal));

    private static void AssertSameFiles(string source, string destination)
    {
        // Only source files are checked; extra files in the destination do not fail this.
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(FindRestored(destination, Path.GetRelativePath(source, file))));
    }
}
