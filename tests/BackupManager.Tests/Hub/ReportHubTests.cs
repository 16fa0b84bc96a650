/*
 * Runs against the shared hub process from ReportHubFixture. One test drives
 * HubDirectStorageProvider's file API directly, including its refusals for hub-owned files, a
 * wrong token and a wrong key pin. The other tests each build a HubMachine with its own name and
 * run the real service pieces: BackupCoordinator with ReportUploader for report delivery,
 * BlockListGuard for blocking, and HubJobSync for jobs the hub publishes. The hub works on its own
 * schedule, so its side is observed through received.jsonl and the files it writes, polled with
 * WaitForAsync.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using BackupManager.Application.Backup;
using BackupManager.Application.Licensing;
using BackupManager.Application.Reporting;
using BackupManager.Application.Serialization;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Errors;
using BackupManager.Core.Model;
using BackupManager.Core.Storage;
using BackupManager.Infrastructure.Storage;
using Microsoft.Extensions.Logging.Abstractions;

namespace BackupManager.Tests.Hub;

/// <summary>The report hub stand-in: its file API through HubDirectStorageProvider, and the file exchange as the service runs it.</summary>
[Collection(ReportHubCollection.Name)]
public sealed class ReportHubTests(ReportHubFixture hub)
{
    /// <summary>
    /// A short alias, so that the many calls stay readable.
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// Writes one file whose content depends on the job name into the machine's source folder; a
    /// second call for the same machine reuses that folder and overwrites the file. The storage is
    /// the plain folder the hub watches, reached as a network share.
    /// </summary>
    private BackupJob FilesJob(HubMachine machine, string name, string client)
    {
        var source = Directory.CreateDirectory(Path.Combine(machine.Root, "source")).FullName;
        File.WriteAllText(Path.Combine(source, "документ.txt"), "содержимое " + name);
        return new BackupJob
        {
            Id = Guid.NewGuid(), Name = name, ClientName = client, Kind = JobKind.Files,
            Sources = [new BackupSource { Path = source }],
            Storage = new StorageTarget { Kind = StorageKind.NetworkShare, Host = hub.Store, RemoteRootPath = "/" },
            Schedule = new ScheduleDefinition { Kind = ScheduleKind.Manual },
        };
    }

    /// <summary>
    /// Matches only entries of the given kind that the hub marked valid, across everything logged
    /// so far by the shared hub.
    /// </summary>
    private Task WaitForReceivedAsync(string kind, Func<JsonElement, bool> match) => ReportHubFixture.WaitForAsync(
        () => hub.Received().Any(e => e.GetProperty("kind").GetString() == kind && e.GetProperty("valid").GetBoolean() && match(e)), "the hub to accept a " + kind);

    [Fact]
    public async Task HubDirect_provider_does_the_file_operations_against_the_hub()
    {
        // Built straight from the connection code, without going through a secret store.
        await using var provider = new HubDirectStorageProvider(hub.Target, hub.Code, NullLogger<HubDirectStorageProvider>.Instance);
        var test = await provider.TestConnectionAsync("/", None);
        Assert.True(test.Success, test.Summary);
        await provider.EnsureDirectoryAsync("/reports", None);
        Assert.Contains("/reports", await provider.ListDirectoriesAsync("/", None));
        Assert.True(await provider.DirectoryExistsAsync("/reports", None));

        // The 300,000 random bytes are uploaded under a temporary .uploading name and then
        // renamed. The listing must then show only the final name.
        var data = RandomNumberGenerator.GetBytes(300_000);
        using (var source = new MemoryStream(data))
            await provider.UploadAsync(source, "/reports/probe.tmp.uploading", data.Length, null, None);
        await provider.RenameAsync("/reports/probe.tmp.uploading", "/reports/probe.tmp", None);
        Assert.Equal(data.Length, (await provider.GetFileInfoAsync("/reports/probe.tmp", None))!.SizeBytes);
        Assert.Contains(await provider.ListFilesAsync("/reports", None), file => file.FullPath == "/reports/probe.tmp");
        Assert.DoesNotContain(await provider.ListFilesAsync("/reports", None), file => file.Name == "probe.tmp.uploading");
        using (var back = new MemoryStream())
        {
            await provider.DownloadAsync("/reports/probe.tmp", back, null, None);
            Assert.Equal(data, back.ToArray());
        }
        // The file also appears on disk under hub/reports, so the provider's /reports maps onto
        // that folder.
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(hub.HubReports, "probe.tmp")));
        await provider.DeleteFileAsync("/reports/probe.tmp", None);
        // An absent file yields null instead of an exception.
        Assert.Null(await provider.GetFileInfoAsync("/reports/probe.tmp", None));

        // The hub's own files are read, never written by the program.
        Assert.NotNull(await provider.GetFileInfoAsync("/reports/hub-ca.crt", None));
        // A refused delete on a hub-owned file is a StorageException in the Configuration
        // category, not an authentication fault.
        var refused = await Assert.ThrowsAsync<StorageException>(() => provider.DeleteFileAsync("/reports/hub-ca.crt", None));
        Assert.Equal(ErrorCategory.Configuration, refused.Category);

        // A code with another token is refused by the hub; one with another key pin refuses the hub.
        Assert.Null(HubConnectionCode.TryParse(hub.Code, out var bearer, out var pin));
        // Builds a code from pin bytes followed by token bytes, so each of the next two providers
        // changes exactly one part.
        string Code(byte[] p, byte[] b) => "HUB1." + HubConnectionCode.BearerOf([.. p, .. b]);
        // A fresh 32-byte token with the real pin is rejected by the hub, which shows up as
        // Authentication.
        await using (var wrongToken = new HubDirectStorageProvider(hub.Target, Code(pin, RandomNumberGenerator.GetBytes(32)), NullLogger<HubDirectStorageProvider>.Instance))
            Assert.Equal(ErrorCategory.Authentication, (await wrongToken.TestConnectionAsync("/", None)).ErrorCategory);
        // A different pin with the real token makes the client reject the hub, which shows up as
        // Configuration.
        await using (var wrongPin = new HubDirectStorageProvider(hub.Target, Code(new byte[10], bearer), NullLogger<HubDirectStorageProvider>.Instance))
            Assert.Equal(ErrorCategory.Configuration, (await wrongPin.TestConnectionAsync("/", None)).ErrorCategory);
    }

    [Fact]
    public async Task A_runs_report_reaches_the_hub_through_the_hub_kind_and_through_a_plain_storage()
    {
        await using var machine = new HubMachine("REPORT-PC");
        // With fallback off, a failed dedicated delivery cannot quietly end up in job storage and
        // still pass.
        await machine.InitializeAsync(hub, r => r with { Destination = ReportDestination.DedicatedStorage, DedicatedStorage = hub.Target, FallbackToJobStorage = false });
        // The random suffix keeps report entries from earlier runs in the shared hub log from
        // satisfying the wait below.
        var job = FilesJob(machine, "Отчёт в центр " + Guid.NewGuid().ToString("N")[..6], "ООО Вектор");
        await machine.Get<IJobRepository>().SaveAsync(job, None);

        // The same job runs twice: first reporting to the hub's own storage, then to the job's
        // plain storage. Each pass pairs the destination with the folder where the hub should find
        // the report.
        foreach (var (destination, folder) in new[] { (ReportDestination.DedicatedStorage, hub.HubReports), (ReportDestination.JobStorage, Path.Combine(hub.Store, "reports")) })
        {
            await machine.SetReportingAsync(r => r with { Destination = destination });
            // Started false would carry the reason in Refusal, which the assertion message prints.
            var run = await machine.Get<BackupCoordinator>().RunAsync(job, new BackupRunRequest(), null, None);
            Assert.True(run.Started, run.Refusal.ToString());
            Assert.Equal(BackupStatus.Success, run.Result!.Status);
            var settings = await machine.Get<ISettingsRepository>().GetAsync(None);
            // Uploads the queued reports explicitly; at least one must go, and the outbox must be
            // empty afterwards.
            Assert.True(await machine.Get<ReportUploader>().UploadPendingAsync(settings, None) >= 1);
            Assert.Empty(machine.Get<ReportOutbox>().GetPending());

            // The report lies in that folder, signed by the machine's key; the hub answers the identity request.
            await WaitForReceivedAsync("report", e => e.GetProperty("job").GetString() == job.Name
                && e.GetProperty("status").GetString() == "Success" && Path.GetDirectoryName(e.GetProperty("file").GetString()) == folder);
            // The identity confirmation is matched by the machine-name prefix in the same folder
            // as the report.
            await ReportHubFixture.WaitForAsync(() => Directory.GetFiles(folder, "REPORT-PC_*.identity.json").Length > 0, "the identity confirmation");
        }
    }

    [Fact]
    public async Task A_block_list_from_the_hub_stops_the_blocked_clients_run()
    {
        await using var machine = new HubMachine("BLOCK-PC");
        // Fallback is left at its default here, unlike in the report test.
        await machine.InitializeAsync(hub, r => r with { Destination = ReportDestination.DedicatedStorage, DedicatedStorage = hub.Target });
        // Serial 3 names one blocked client and one machine under another name, so this machine
        // itself is not blocked.
        hub.Input("blocked.json", new
        {
            Serial = 3,
            Clients = new[] { new { ClientName = "ООО Закрыто", Reason = "договор расторгнут" } },
            Machines = new[] { new { MachineName = "ДРУГОЙ-ПК" } },
        });
        // Waits until the hub has republished the list into its reports folder with the client in
        // it.
        await ReportHubFixture.WaitForAsync(() => File.Exists(Path.Combine(hub.HubReports, "blocked.json"))
            && File.ReadAllText(Path.Combine(hub.HubReports, "blocked.json")).Contains("ООО Закрыто"), "the block list");

        var coordinator = machine.Get<BackupCoordinator>();
        var closedJob = FilesJob(machine, "Закрытый клиент", "ООО Закрыто");
        await machine.Get<IJobRepository>().SaveAsync(closedJob, None);

        // On every route the list lies beside another certificate and fails its signature: it is refused and pins nothing.
        var authorities = new[] { hub.HubReports, Path.Combine(hub.Store, "reports") }.Select(f => Path.Combine(f, "hub-ca.crt")).ToList();
        // The genuine certificate text is kept so that it can be written back after the forged
        // check.
        var genuine = File.ReadAllText(authorities[0]);
        // A self-signed certificate from a new key replaces hub-ca.crt on both routes, so the
        // list's signature cannot verify against it.
        using (var key = RSA.Create(2048))
            authorities.ForEach(a => File.WriteAllText(a, new CertificateRequest("CN=Чужой центр", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1)).ExportCertificatePem()));
        // Null here means that no block is reported for the closed client, even though the list
        // names it.
        Assert.Null(await machine.Get<BlockListGuard>().FindBlockAsync(closedJob, await machine.Get<ISettingsRepository>().GetAsync(None), None));
        // The genuine certificate is restored before the real run.
        authorities.ForEach(a => File.WriteAllText(a, genuine));

        // The run is refused before it starts, with ClientBlocked as the reason.
        var blocked = await coordinator.RunAsync(closedJob, new BackupRunRequest(), null, None);
        Assert.False(blocked.Started);
        Assert.Equal(BackupStartRefusal.ClientBlocked, blocked.Refusal);
        // Another client, absent from the list, still runs on the same machine.
        var openJob = FilesJob(machine, "Открытый клиент", "ООО Открыто");
        await machine.Get<IJobRepository>().SaveAsync(openJob, None);
        var open = await coordinator.RunAsync(openJob, new BackupRunRequest(), null, None);
        Assert.True(open.Started, open.Refusal.ToString());

        // The list was accepted whole (clients and signed machines) and the hub's certificate pinned.
        var known = machine.Get<BlockListGuard>().GetKnownState()!;
        // Serial 3 and the single machine entry show that the list was taken as published.
        Assert.Equal(3, known.List.Serial);
        Assert.Single(known.List.Machines);
        // A stored thumbprint in the settings shows that the hub certificate is now pinned.
        Assert.False(string.IsNullOrEmpty((await machine.Get<ISettingsRepository>().GetAsync(None)).Reporting.HubCertificateThumbprint));

        // The hub lifts the block: a later list with no clients and no machines, its empty machine section signed.
        hub.Input("blocked.json", new { Serial = 4, Clients = Array.Empty<object>(), Machines = Array.Empty<object>() });
        // The match depends on the hub's JSON layout, which writes a space after the colon.
        await ReportHubFixture.WaitForAsync(() => File.ReadAllText(Path.Combine(hub.HubReports, "blocked.json")).Contains("\"serial\": 4,"), "the lifted block list");
        // With serial 4 in force the closed client runs again, and the known serial moves from 3
        // to 4.
        var lifted = await coordinator.RunAsync(closedJob, new BackupRunRequest(), null, None);
        Assert.True(lifted.Started, lifted.Refusal.ToString());
        Assert.Equal(4, machine.Get<BlockListGuard>().GetKnownState()!.List.Serial);
    }

    [Fact]
    public async Task A_signed_jobs_file_is_applied_as_hub_managed_jobs_and_a_wrongly_signed_one_refused()
    {
        await using var machine = new HubMachine("JOBS-PC");
        // The hub thumbprint is pinned in the settings before any jobs file arrives, so the first
        // file is already checked against it.
        await machine.InitializeAsync(hub, r => r with
        {
            Destination = ReportDestination.DedicatedStorage, DedicatedStorage = hub.Target, FallbackToJobStorage = false,
            AllowHubJobManagement = true, HubJobsThumbprint = hub.Thumbprint,
        });
        // The identity request tells the hub this machine's key, for which it seals the job's password.
        var identity = machine.Get<MachineIdentityService>();
        // PrepareAsync writes the identity request into /reports over a provider made by the
        // factory, and the provider is disposed afterwards.
        await using (var provider = await machine.Get<IStorageProviderFactory>().CreateAsync(hub.Target, None))
            await identity.PrepareAsync(provider, "/reports", "ООО Вектор", "1.0.0", None);
        // The jobs file name contains a tag of the machine's public key, so it can be known only
        // after the identity exists.
        var jobsFile = Path.Combine(hub.HubReports, $"JOBS-PC_{ClientIdentity.KeyTag(await identity.GetPublicKeyAsync(None))}.jobs.json");
        // The job refers to an archive password by secret id only; the value comes from the hub's
        // Secrets map.
        var job = FilesJob(machine, "Из центра", "ООО Вектор") with { ArchivePasswordSecretId = "hubjob.archive.1" };

        // Writes jobs/JOBS-PC.json for the hub, then waits until the hub's jobs file carries that
        // serial in its payload, and returns the file as parsed.
        async Task<ManagedJobsFile> PublishAsync(long serial, BackupJob published)
        {
            hub.Input(Path.Combine("jobs", "JOBS-PC.json"), new { Serial = serial, Jobs = new[] { published }, Secrets = new Dictionary<string, string> { ["hubjob.archive.1"] = "Пароль архива" } });
            ManagedJobsFile? Read() => File.Exists(jobsFile) ? BackupJson.Deserialize<ManagedJobsFile>(File.ReadAllText(jobsFile)) : null;
            await ReportHubFixture.WaitForAsync(() => Read()?.Payload.Contains($"\"serial\": {serial},") == true, "the jobs file");
            return Read()!;
        }

        await PublishAsync(1, job);
        // Synchronization is triggered directly instead of being left to a timer.
        var sync = machine.Get<HubJobSync>();
        await sync.SyncAsync(None);
        // Status applied with serial 1 means the first file was accepted.
        Assert.Equal(("applied", 1L), (sync.GetState().Status, sync.GetState().AppliedSerial));
        // The job is stored and marked as managed by the hub, and its secret is stored under the
        // referenced id.
        Assert.True((await machine.Get<IJobRepository>().GetAsync(job.Id, None))!.ManagedByHub);
        Assert.Equal("Пароль архива", await machine.Get<ISecretStore>().GetAsync("hubjob.archive.1", None));
        // The machine reports its applied state back to the hub, which logs it as jobs-state.
        await WaitForReceivedAsync("jobs-state", e => e.GetProperty("machine").GetString() == "JOBS-PC" && e.GetProperty("status").GetString() == "applied");
        // No hub file unlocks the licence.
        Assert.True((await machine.Get<LicenseService>().GetInfoAsync(None)).IsFreeEdition);

        // A file changed after the hub signed it is refused and changes nothing.
        var next = await PublishAsync(2, job with { Name = "Из центра, №2" });
        // The signed payload is edited after signing and written over the hub's file, so the
        // signature no longer matches the content.
        File.WriteAllText(jobsFile, BackupJson.Serialize(next with { Payload = next.Payload.Replace("Из центра, №2", "Подменённое") }));
        await sync.SyncAsync(None);
        // The status turns to error while the applied serial stays at 1, and the stored job keeps
        // its earlier name.
        Assert.Equal(("error", 1L), (sync.GetState().Status, sync.GetState().AppliedSerial));
        Assert.Contains("Подпись", sync.GetState().Message);
        Assert.Equal("Из центра", (await machine.Get<IJobRepository>().GetAsync(job.Id, None))!.Name);
    }
}
