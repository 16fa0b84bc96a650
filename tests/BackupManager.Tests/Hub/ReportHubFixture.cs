/*
 * Runs the Python hub script as a child process for the hub tests, and builds per-test service
 * compositions that talk to it. ReportHubFixture starts the script on a port the script chooses,
 * then waits until its state folder holds the port, connection code and certificate thumbprint,
 * and reads them. Tests drive the hub through the state folder while it runs: Input writes
 * operator files, and Received reads what the hub logged. HubMachine wires the application's
 * services over a private data root under a given machine name. InitializeAsync then prepares the
 * database, stores the hub code as a secret and enables reporting. ReportHubCollection makes every
 * test in that collection share one hub process and folder.
 */
using System.Diagnostics;
using System.Text.Json;
using BackupManager.Application.Reporting;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Model;
using BackupManager.Infrastructure.Configuration;
using BackupManager.Infrastructure.Persistence;
using BackupManager.Service;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BackupManager.Tests.Hub;

/// <summary>
/// The report hub stand-in (stubs/report-hub/hub.py) on a free port over a temporary folder; it also serves the
/// reports folder of a plain storage (<see cref="Store"/>, a local folder).
/// </summary>
public sealed class ReportHubFixture : IAsyncLifetime
{
    /// <summary>
    /// Each HubMachine stores the hub code under this id, and Target points at it through
    /// PasswordSecretId.
    /// </summary>
    public const string CodeSecretId = "reporting.hub.code";
    /// <summary>
    /// One temporary folder holds the hub root, its state folder and the plain storage folder, so
    /// DisposeAsync can remove all of them at once.
    /// </summary>
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "bm-hub-" + Guid.NewGuid().ToString("N"));
    public string HubReports => Path.Combine(Dir, "hub", "reports");
    public string State => Path.Combine(Dir, "hub.state");
    public string Store => Path.Combine(Dir, "store");
    /// <summary>
    /// Port, Code and Thumbprint hold meaningful values only after InitializeAsync has read them
    /// from the state folder.
    /// </summary>
    public int Port { get; private set; }
    public string Code { get; private set; } = string.Empty;
    public string Thumbprint { get; private set; } = string.Empty;
    /// <summary>
    /// Standard error lines arrive on another thread, so appends are locked, and the collected text
    /// is shown if the hub exits during start.
    /// </summary>
    private readonly System.Text.StringBuilder _errors = new();
    private Process? _hub;

    /// <summary>
    /// Builds a new target on each access, always reflecting the port that was read.
    /// </summary>
    public StorageTarget Target => new() { Kind = StorageKind.Hub, Host = "127.0.0.1", Port = Port, RemoteRootPath = "/", PasswordSecretId = CodeSecretId };

    public async Task InitializeAsync()
    {
        // The script is located by walking up from the test binaries, not by a fixed path.
        var script = Path.Combine(RepoRoot(), "stubs", "report-hub", "hub.py");
        // Port 0 lets the hub pick a free port and report it through the state folder. --watch
        // names the plain storage's reports folder, which the hub also serves.
        _hub = Process.Start(new ProcessStartInfo("/usr/bin/python3")
        {
            ArgumentList = { script, "--root", Path.Combine(Dir, "hub"), "--state", State, "--port", "0", "--watch", Path.Combine(Store, "reports"), "--interval", "0.3" },
            RedirectStandardOutput = true, RedirectStandardError = true,
        })!;
        // Standard output is read and discarded so that the redirected pipe cannot fill up and
        // stall the hub process.
        _hub.OutputDataReceived += (_, _) => { };
        _hub.ErrorDataReceived += (_, e) => { lock (_errors) _errors.AppendLine(e.Data); };
        _hub.BeginOutputReadLine();
        _hub.BeginErrorReadLine();
        // The wait also ends if the process exits, so a hub that fails to start is reported at
        // once instead of after the full timeout.
        await WaitForAsync(() => File.Exists(Path.Combine(State, "port")) || _hub.HasExited, "the hub's start");
        if (_hub.HasExited)
            Assert.Fail("the hub stopped: " + _errors);
        // The code and thumbprint files are read right after the port file appears, so the script
        // must have written them before the port file.
        Port = int.Parse(File.ReadAllText(Path.Combine(State, "port")));
        Code = File.ReadAllText(Path.Combine(State, "connection-code.txt")).Trim();
        Thumbprint = File.ReadAllText(Path.Combine(State, "hub-ca.thumbprint")).Trim();
    }

    public Task DisposeAsync()
    {
        // Waiting for the exit after Kill makes sure the process no longer uses the folder before
        // it is deleted.
        _hub?.Kill();
        _hub?.WaitForExit();
        Directory.Delete(Dir, recursive: true);
        return Task.CompletedTask;
    }

    /// <summary>What the hub read and checked: one JSON object per file (received.jsonl).</summary>
    public IReadOnlyList<JsonElement> Received()
    {
        // Each line is parsed on its own, and the whole file is read again on every call so that
        // polling sees new entries. A missing file yields an empty list.
        var path = Path.Combine(State, "received.jsonl");
        return File.Exists(path) ? File.ReadAllLines(path).Select(line => JsonDocument.Parse(line).RootElement).ToList() : [];
    }

    /// <summary>An operator's input to the hub: blocked.json or jobs/&lt;machine&gt;.json in its state folder.</summary>
    public void Input(string name, object value) => File.WriteAllText(Path.Combine(State, name), JsonSerializer.Serialize(value, BackupManager.Application.Serialization.BackupJson.Options));

    /// <summary>
    /// Checks up to 300 times at 100 ms intervals, about 30 s in all. The final assertion checks
    /// once more, so a condition that turns true at the last moment still passes.
    /// </summary>
    public static async Task WaitForAsync(Func<bool> condition, string what)
    {
        for (var i = 0; i < 300 && !condition(); i++)
            await Task.Delay(100);
        Assert.True(condition(), "timed out waiting for " + what);
    }

    /// <summary>
    /// Climbs the parent folders of AppContext.BaseDirectory until it finds
    /// stubs/report-hub/hub.py, and throws once the file system root is passed.
    /// </summary>
    private static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "report-hub", "hub.py")))
            dir = dir.Parent ?? throw new InvalidOperationException("stubs/report-hub not found");
        return dir.FullName;
    }
}

/// <summary>One machine: the service's composition over its own data root, with its own machine key and name.</summary>
public sealed class HubMachine : IAsyncDisposable
{
    /// <summary>
    /// Owns every service the machine resolves, so disposing it releases them.
    /// </summary>
    private readonly ServiceProvider _services;
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "bm-machine-" + Guid.NewGuid().ToString("N"));
    public string Name { get; }

    /// <summary>
    /// The services are registered through AddBackupManager over AppPaths(Root) with an empty
    /// configuration. A MachineIdentityService added afterwards carries the given name, and as the
    /// last registration it is the one GetRequiredService resolves.
    /// </summary>
    public HubMachine(string name)
    {
        Name = name;
        var paths = new AppPaths(Root);
        // Only warnings and worse are logged, which keeps test output short.
        var services = new ServiceCollection().AddLogging(builder => builder.SetMinimumLevel(LogLevel.Warning))
            .AddBackupManager(paths, new ConfigurationBuilder().Build());
        services.AddSingleton(provider => new MachineIdentityService(provider.GetRequiredService<ISecretStore>(),
            TimeProvider.System, provider.GetRequiredService<ILogger<MachineIdentityService>>()) { MachineName = name });
        _services = services.BuildServiceProvider();
    }

    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>
    /// The database is initialized first, then the hub code is stored under the id that Target
    /// names, and only then are the settings read and saved.
    /// </summary>
    public async Task InitializeAsync(ReportHubFixture hub, Func<ReportingSettings, ReportingSettings> reporting)
    {
        await Get<SqliteDatabase>().EnsureInitializedAsync(CancellationToken.None);
        await Get<ISecretStore>().SetAsync(ReportHubFixture.CodeSecretId, hub.Code, CancellationToken.None);
        await SetReportingAsync(reporting);
    }

    public async Task SetReportingAsync(Func<ReportingSettings, ReportingSettings> reporting)
    {
        var settings = Get<ISettingsRepository>();
        var current = await settings.GetAsync(CancellationToken.None);
        // Enabled is set to true before the caller's transform runs, so callers only need to
        // supply destination details, though a transform could still turn it off.
        await settings.SaveAsync(current with { Reporting = reporting(current.Reporting with { Enabled = true }) }, CancellationToken.None);
    }

    public async ValueTask DisposeAsync()
    {
        // The provider is disposed before Root is deleted, so nothing the services opened under it
        // is still in use.
        await _services.DisposeAsync();
        Directory.Delete(Root, recursive: true);
    }
}

/// <summary>
/// Tests marked with this collection name share one ReportHubFixture, and therefore one hub process
/// and one received.jsonl.
/// </summary>
[CollectionDefinition(Name)]
public sealed class ReportHubCollection : ICollectionFixture<ReportHubFixture>
{
    public const string Name = "report hub";
}
