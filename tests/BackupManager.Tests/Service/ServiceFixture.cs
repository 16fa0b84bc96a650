/*
 * Starts the real service host on a fresh data root and connects a pipe client to it; xUnit shares
 * one instance across the service collection. RestartAsync and StartAsync keep a fixed order. The
 * client is disposed before the host stops. A hook runs on the built host's services before
 * StartAsync, so data written there is already present when the service starts.
 */
using BackupManager.Infrastructure.Ipc;
using BackupManager.Service;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;

namespace BackupManager.Tests.Service;

/// <summary>The service's own host on a temporary data root, and a window's client connected over the pipe.</summary>
public sealed class ServiceFixture : IAsyncLifetime
{
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "bm-service-" + Guid.NewGuid().ToString("N"));
    public IHost Host { get; private set; } = null!;
    /// <summary>
    /// Created before the host exists; StartAsync connects it only after the host has started.
    /// </summary>
    public BackupManagerServiceClient Client { get; private set; } = new(NullLogger<BackupManagerServiceClient>.Instance);

    public T Get<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    public Task InitializeAsync() => StartAsync(_ => Task.CompletedTask);

    /// <summary>Останавливает службу и запускает её на тех же данных; <paramref name="whileStopped"/> видит данные до запуска.</summary>
    public async Task RestartAsync(Func<IServiceProvider, Task> whileStopped)
    {
        await Client.DisposeAsync();
        await Host.StopAsync();
        Host.Dispose();
        Client = new(NullLogger<BackupManagerServiceClient>.Instance);
        await StartAsync(whileStopped);
    }

    private async Task StartAsync(Func<IServiceProvider, Task> whileStopped)
    {
        Host = ServiceHost.Build([
            $"--DataRoot={Root}",
            $"--LicenseServiceUrl={TestServers.Get("BM_LICENSE_URL")}",
            "--UpdateManifestUrl=http://127.0.0.1:9/updates/dralarex.json",
        ]);
        await whileStopped(Host.Services);
        await Host.StartAsync();
        // The connection must succeed within 10 seconds, or fixture setup fails.
        Assert.True(await Client.ConnectAsync(TimeSpan.FromSeconds(10), CancellationToken.None));
    }

    public async Task DisposeAsync()
    {
        await Client.DisposeAsync();
        await Host.StopAsync();
        Host.Dispose();
        Directory.Delete(Root, recursive: true);
    }
}

/// <summary>
/// Classes marked with this collection name get the one shared ServiceFixture and run one after
/// another, not in parallel.
/// </summary>
[CollectionDefinition(Name)]
public sealed class ServiceCollection : ICollectionFixture<ServiceFixture>
{
    public const string Name = "service";
}
