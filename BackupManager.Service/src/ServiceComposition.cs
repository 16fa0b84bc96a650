/*
 * Registers the backup service's components in the container, given the resolved data paths and
 * the host configuration. Types with plain constructor dependencies are added by type, and the
 * container builds them. Components that need the app version, a path, a configuration value or a
 * delegate are built by explicit factories. Those factories run lazily, on first resolution, so
 * their order in this method does not decide construction order. All registrations are singletons,
 * so every consumer of a service shares one instance for the life of the process.
 */
using BackupManager.Application.Backup;
using BackupManager.Application.Jobs;
using BackupManager.Application.Licensing;
using BackupManager.Application.Maintenance;
using BackupManager.Application.Performance;
using BackupManager.Application.Recovery;
using BackupManager.Application.Reporting;
using BackupManager.Application.Resilience;
using BackupManager.Application.Restore;
using BackupManager.Application.Retention;
using BackupManager.Application.Scheduling;
using BackupManager.Application.Storage;
using BackupManager.Application.Updates;
using BackupManager.Application.Watchdog;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Ipc;
using BackupManager.Core;
using BackupManager.Core.Licensing;
using BackupManager.Core.Updates;
using BackupManager.Databases;
using BackupManager.Infrastructure.Archive;
using BackupManager.Infrastructure.Configuration;
using BackupManager.Infrastructure.FileSystem;
using BackupManager.Infrastructure.Ipc;
using BackupManager.Infrastructure.Licensing;
using BackupManager.Infrastructure.OneC;
using BackupManager.Infrastructure.Persistence;
using BackupManager.Infrastructure.Security;
using BackupManager.Infrastructure.Storage;
using BackupManager.Infrastructure.Updates;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BackupManager.Service;

/// <summary>
/// Сборка компонентов службы. Где конструктор ждёт версию, путь или делегат, компонент собирается явно:
/// значение по умолчанию молча отключило бы шифрование архивов или закрепило бы версию «1.0.0».
/// </summary>
public static class ServiceComposition
{
    public static IServiceCollection AddBackupManager(this IServiceCollection services, AppPaths paths, IConfiguration configuration)
    {
        var version = typeof(ServiceComposition).Assembly.GetName().Version ?? new Version(1, 0, 0);
        var appVersion = version.ToString(3);

        // The system clock is registered as the one TimeProvider, so every component that resolves
        // a clock, including the worker's delays, reads the same source.
        services.AddSingleton(TimeProvider.System);
        // The same AppPaths object is registered here and also passed directly to the explicit
        // factories below.
        services.AddSingleton<IAppPaths>(paths);
        // Other factories resolve this registration as ISecretStore, so whatever type Create
        // returns is the service type the container records.
        services.AddSingleton(provider => SecretStoreFactory.Create(paths, provider.GetRequiredService<ILoggerFactory>()));
        services.AddSingleton<ISettingsRepository, JsonSettingsRepository>();
        services.AddSingleton<IJobRepository, JsonJobRepository>();
        // The history database file is history.db in the state directory, and the instance is a
        // singleton; the worker initializes this same object at startup, before any recovery or
        // scheduling.
        services.AddSingleton(provider => new SqliteDatabase(Path.Combine(paths.StateDirectory, "history.db"),
            provider.GetRequiredService<ILogger<SqliteDatabase>>()));
        services.AddSingleton<IHistoryStore, SqliteHistoryStore>();
        services.AddSingleton<IJobStateStore, SqliteJobStateStore>();
        services.AddSingleton<IAlertStateStore, SqliteAlertStateStore>();
        services.AddSingleton<IChainSnapshotStore, SqliteChainSnapshotStore>();

        // Файлы, архивы, хранилища, базы данных, 1С, теневые копии.
        services.AddSingleton<IFileScanner, FileSystemScanner>();
        services.AddSingleton<IArchiveReader, ZipArchiveReader>();
        services.AddSingleton<IArchiveWriter, ZipArchiveWriter>();
        // Encrypted archives get a fresh writer per call, built for the given password; the
        // unencrypted writer above is a single shared instance, and BackupEngine receives both.
        services.AddSingleton<Func<string, IArchiveWriter>>(provider =>
            password => new EncryptedZipArchiveWriter(password, provider.GetRequiredService<ILogger<EncryptedZipArchiveWriter>>()));
        services.AddSingleton<INetworkShareConnector, WindowsNetworkShareConnector>();
        services.AddSingleton<IStorageProviderFactory, StorageProviderFactory>();
        services.AddSingleton<IShadowCopyService, ShadowCopyService>();
        services.AddSingleton<IProcessRunner, ProcessRunner>();
        services.AddSingleton<IOneCBackup, OneCBackupService>();
        services.AddDatabaseBackup();

        // Лицензия: адрес сервиса лицензий задаётся в конфигурации службы.
        services.AddSingleton<IHardwareFacts, SystemHardwareFacts>();
        // The license client owns its HttpClient, with a 20-second timeout and a 64 KiB cap on
        // buffered responses; a malformed LicenseServiceUrl makes new Uri throw when this service
        // is first resolved, not at registration.
        services.AddSingleton<ILicenseOnlineService>(_ => new LicenseOnlineClient(
            new HttpClient { Timeout = TimeSpan.FromSeconds(20), MaxResponseContentBufferSize = 64 * 1024 },
            new Uri(configuration["LicenseServiceUrl"] ?? "https://licenses.example/"), ownsClient: true));
        services.AddSingleton<LicenseService>();

        // Отчёты центру.
        services.AddSingleton<ReportOutbox>();
        services.AddSingleton<MachineIdentityService>();
        services.AddSingleton<BlockListGuard>();
        services.AddSingleton<ReportUploader>();
        // Built explicitly so the AppVersion init property can be set; the container alone cannot
        // assign it.
        services.AddSingleton(provider => new HubJobSync(
            provider.GetRequiredService<IJobRepository>(), provider.GetRequiredService<ISecretStore>(),
            provider.GetRequiredService<ISettingsRepository>(), provider.GetRequiredService<IStorageProviderFactory>(),
            provider.GetRequiredService<MachineIdentityService>(), paths, provider.GetRequiredService<TimeProvider>(),
            provider.GetRequiredService<ILogger<HubJobSync>>(), provider.GetRequiredService<IChainSnapshotStore>(),
            provider.GetRequiredService<LicenseService>()) { AppVersion = appVersion });
        // The hub reporter is the only INotificationDispatcher registered, so BackupEngine's
        // notifications go to it, and it shares the singleton ReportOutbox that BackupEngine also
        // receives.
        services.AddSingleton<INotificationDispatcher>(provider => new HubEventReporter(
            provider.GetRequiredService<ReportOutbox>(), provider.GetRequiredService<IJobRepository>(),
            provider.GetRequiredService<IAlertStateStore>(), provider.GetRequiredService<ISettingsRepository>(),
            provider.GetRequiredService<TimeProvider>(), provider.GetRequiredService<ILogger<HubEventReporter>>(), appVersion));

        // Копирование, расписание, хранение копий, восстановление.
        services.AddSingleton<JobLockManager>();
        services.AddSingleton<RetryExecutor>();
        services.AddSingleton<BackgroundPriority>();
        // Один и тот же учёт места: его пополняет окно, читает хранение копий.
        services.AddSingleton<ObservedCapacityStore>();
        services.AddSingleton<IRetentionService, RetentionService>();
        // BackupEngine gets the paths, the version string and the encrypted-writer delegate
        // alongside its resolved services; the argument order has to match its constructor
        // exactly.
        services.AddSingleton(provider => new BackupEngine(
            provider.GetRequiredService<IFileScanner>(), provider.GetRequiredService<IArchiveWriter>(),
            provider.GetRequiredService<IArchiveReader>(), provider.GetRequiredService<IStorageProviderFactory>(),
            provider.GetRequiredService<IHistoryStore>(), provider.GetRequiredService<IChainSnapshotStore>(),
            provider.GetRequiredService<ReportOutbox>(), provider.GetRequiredService<INotificationDispatcher>(),
            provider.GetRequiredService<IRetentionService>(), paths, provider.GetRequiredService<RetryExecutor>(),
            provider.GetRequiredService<TimeProvider>(), provider.GetRequiredService<ILogger<BackupEngine>>(), appVersion,
            provider.GetRequiredService<IDatabaseBackup>(), provider.GetRequiredService<IShadowCopyService>(),
            provider.GetRequiredService<IOneCBackup>(), provider.GetRequiredService<ISecretStore>(),
            provider.GetRequiredService<Func<string, IArchiveWriter>>()));
        services.AddSingleton<BackupCoordinator>();
        services.AddSingleton<SchedulerEngine>();
        services.AddSingleton<BackupWatchdog>();
        services.AddSingleton<CrashRecoveryService>();
        services.AddSingleton<LogMaintenanceService>();
        services.AddSingleton<RestoreEngine>();
        services.AddSingleton<BackupVerifier>();
        services.AddSingleton<RemoteBackupBrowser>();
        services.AddSingleton<StorageFolderBrowser>();
        services.AddSingleton<IRestoreRegistry, RestoreRegistry>();

        // Обновления: версия — версия службы, окна считает канал.
        services.AddSingleton<IUpdateGate, BackupIdleGate>();
        // Update state and downloads live under the state directory; ManifestAddress stays null
        // when UpdateManifestUrl is not configured.
        services.AddSingleton(new UpdateOptions
        {
            Product = SiteProduct.Dralarex,
            ProductName = "BackupManager",
            CurrentVersion = version,
            StateFile = Path.Combine(paths.StateDirectory, "update-state.json"),
            DownloadDirectory = Path.Combine(paths.StateDirectory, "updates", "download"),
            ManifestAddress = configuration["UpdateManifestUrl"],
        });
        services.AddSingleton<IUpdateSource, HttpUpdateSource>();
        services.AddSingleton<IInstallerLauncher, InstallerLauncher>();
        services.AddSingleton<IUpdateFolderGuard, UpdateFolderGuard>();
        // A missing UpdateTrustedKeys section yields an empty key list rather than null.
        services.AddSingleton(_ => new UpdateTrust(configuration.GetSection("UpdateTrustedKeys").Get<string[]>() ?? []));
        // The last argument reads PipeServer.ConnectedWindows on each call, so PipeServer is
        // resolved only when the count is first needed, not while UpdateService is being built.
        services.AddSingleton(provider => new UpdateService(
            provider.GetRequiredService<UpdateOptions>(), provider.GetRequiredService<IUpdateSource>(),
            provider.GetRequiredService<IInstallerLauncher>(), provider.GetRequiredService<IUpdateGate>(),
            provider.GetRequiredService<IUpdateFolderGuard>(), provider.GetRequiredService<UpdateTrust>(),
            provider.GetRequiredService<TimeProvider>(), provider.GetRequiredService<ILogger<UpdateService>>(),
            () => provider.GetRequiredService<PipeServer>().ConnectedWindows));

        // Служба для окон: одна на процесс, ограничитель перебора паролей — тоже один.
        services.AddSingleton<OperationRegistry>();
        services.AddSingleton<IBackupManagerService, BackupManagerService>();
        services.AddSingleton<AdminPasswordThrottle>();
        // The host also registers this same PipeServer instance as a hosted service, so the pipe
        // that windows talk to and the one UpdateService counts connections on are one object.
        services.AddSingleton<PipeServer>();
        // Returning the collection lets the host chain further registrations.
        return services;
    }
}
