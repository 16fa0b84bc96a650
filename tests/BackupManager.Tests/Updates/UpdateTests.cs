/*
 * Tests the update service inside a host built by ServiceHost.Build but never started. Each host
 * gets the temporary data root, the manifest URL and zero or more trusted keys as arguments, and
 * UpdateService is resolved from it. The first test checks that a manifest whose signature no
 * configured key matches is not offered. The second drives the whole install. A python process
 * plays the running service and answers the installer's SIGTERM. After that, one restarted host
 * checks a run where the version did not change, and a hand-built service set to the offered
 * version checks a successful update. Dispose clears the process-wide PID variable and the data
 * root.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using BackupManager.Application.Updates;
using BackupManager.Core.Updates;
using BackupManager.Service;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;

namespace BackupManager.Tests.Updates;

/// <summary>
/// The update service as the service composes it (host built, not started: no pipe), against the stand-in update
/// site and installer (stubs/update-site, started by tests/servers/start.sh).
/// </summary>
public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// Plain concatenation, so BM_UPDATE_SITE_URL must end with a slash.
    /// </summary>
    private static readonly string Manifest = TestServers.Get("BM_UPDATE_SITE_URL") + "updates/dralarex.json";
    private readonly string _root = Path.Combine(Path.GetTempPath(), "bm-update-" + Guid.NewGuid().ToString("N"));

    /// <summary>The public half of the stand-in site's signing key, as the service's configuration names it.</summary>
    private static string SiteKey()
    {
        // The PEM at BM_UPDATE_KEY is loaded, and only its SubjectPublicKeyInfo is exported, as
        // base64.
        using var rsa = RSA.Create();
        rsa.ImportFromPem(File.ReadAllText(TestServers.Get("BM_UPDATE_KEY")));
        return Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
    }

    /// <summary>
    /// Each key becomes an indexed argument, e.g. two keys give UpdateTrustedKeys:0 and
    /// UpdateTrustedKeys:1, and zero keys add none.
    /// </summary>
    private IHost Build(params string[] keys) => ServiceHost.Build([
        $"--DataRoot={_root}", $"--UpdateManifestUrl={Manifest}", .. keys.Select((key, i) => $"--UpdateTrustedKeys:{i}={key}")]);

    [Fact]
    public async Task Manifest_without_a_trusted_key_is_not_offered()
    {
        using var other = RSA.Create();
        // Two cases: no trusted keys at all, and one freshly generated key that did not sign the
        // manifest.
        foreach (var keys in new[] { [], new[] { Convert.ToBase64String(other.ExportSubjectPublicKeyInfo()) } })
        {
            using var host = Build(keys);
            var info = await host.Services.GetRequiredService<UpdateService>().CheckAsync(CancellationToken.None);
            Assert.Equal(UpdatePhase.Idle, info.Phase);
            Assert.Null(info.AvailableVersion);
            // Each case expects its own error text.
            Assert.Contains(keys.Length == 0 ? "нет ни одного доверенного ключа" : "не доверенным ключом", info.LastCheckError);
        }
    }

    [Fact]
    public async Task Update_is_found_downloaded_and_launched_and_the_restart_tells_how_it_went()
    {
        using var host = Build(SiteKey());
        var updates = host.Services.GetRequiredService<UpdateService>();
        var stateFile = host.Services.GetRequiredService<UpdateOptions>().StateFile;
        // A fresh data root makes a check due, and CheckAsync clears that.
        updates.RecordStartup();
        Assert.True(updates.IsCheckDue);
        var found = await updates.CheckAsync(CancellationToken.None);
        Assert.False(updates.IsCheckDue);
        Assert.Equal(UpdatePhase.Available, found.Phase);
        Assert.True(found.CanInstall);
        var offered = found.AvailableVersion!;

        // The service's process as the installer sees it: SIGTERM makes it say "stop"; it ends when its input closes.
        using var service = Process.Start(new ProcessStartInfo("python3", ["-c",
            "import signal,sys; signal.signal(signal.SIGTERM, lambda *_: print('stop', flush=True)); print('ready', flush=True); sys.stdin.read()"])
            { RedirectStandardInput = true, RedirectStandardOutput = true })!;
        // Waiting for the ready line ensures the SIGTERM handler is in place before anything can
        // signal the process.
        Assert.Equal("ready", await service.StandardOutput.ReadLineAsync());
        // The variable is process-wide, which is why Dispose resets it.
        Environment.SetEnvironmentVariable("BM_SERVICE_PID", service.Id.ToString());

        // StartInstall returns while still downloading, so the test waits up to 60 seconds for the
        // signal to show up as "stop".
        Assert.Equal(UpdatePhase.Downloading, updates.StartInstall().Phase);
        Assert.Equal("stop", await service.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60)));
        var installing = updates.Current;
        Assert.Equal(UpdatePhase.Installing, installing.Phase);
        var log = installing.InstallerLogPath!;
        Assert.Contains(UpdateService.InstallerSwitches, File.ReadAllText(log));
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(log)!, "installer.sh")));

        // The service stops as its host does; the installer then sees it gone and finishes.
        host.Dispose();
        // The state file is copied now, so the final case starts from this saved state however the
        // restarted host below handles its own file.
        File.Copy(stateFile, stateFile + ".copy");
        // Closing standard input ends the python process, which lets the installer see the service
        // as gone.
        service.StandardInput.Close();
        await service.WaitForExitAsync();
        // This polls up to 100 times at 100 ms, about 10 seconds, for the finish line to appear in
        // the log.
        for (var i = 0; i < 100 && !File.ReadAllText(log).Contains("установка завершена"); i++)
            await Task.Delay(100);
        Assert.Contains("установка завершена", File.ReadAllText(log));

        // Started again with the same version: the stand-in installed nothing.
        using var restarted = Build(SiteKey());
        var again = restarted.Services.GetRequiredService<UpdateService>();
        Assert.Equal(UpdatePhase.Installing, again.Current.Phase);
        // The version is unchanged, so RecordStartup returns false and the Installing state saved
        // before becomes Failed.
        Assert.False(again.RecordStartup());
        Assert.Equal(UpdatePhase.Failed, again.Current.Phase);
        Assert.Contains("не завершилась", again.Current.Message);

        // Started as the offered version: the update took place.
        var services = restarted.Services;
        // Built by hand from the restarted host's services, with the copied state file and
        // CurrentVersion set to the offered version.
        using var updated = new UpdateService(
            services.GetRequiredService<UpdateOptions>() with { StateFile = stateFile + ".copy", CurrentVersion = Version.Parse(offered) },
            services.GetRequiredService<IUpdateSource>(), services.GetRequiredService<IInstallerLauncher>(),
            services.GetRequiredService<IUpdateGate>(), services.GetRequiredService<IUpdateFolderGuard>(),
            services.GetRequiredService<UpdateTrust>(), TimeProvider.System, NullLogger<UpdateService>.Instance);
        Assert.True(updated.RecordStartup());
        Assert.Equal(UpdatePhase.Idle, updated.Current.Phase);
        Assert.Null(updated.Current.AvailableVersion);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("BM_SERVICE_PID", null);
        Directory.Delete(_root, recursive: true);
    }
}
