/*
 * The root of the service's settings, with one section per area. Each section defaults to a new
 * instance, so a new AppSettings always has every section set.
 */
namespace BackupManager.Core.Model;

/// <summary>Настройки программы (settings.json службы).</summary>
public sealed record AppSettings
{
    /// <summary>
    /// A shared instance; all its properties are init-only, so changes are made on with-copies.
    /// </summary>
    public static AppSettings Default { get; } = new();

    public SchedulerSettings Scheduler { get; init; } = new();
    public NotificationSettings Notifications { get; init; } = new();
    public PerformanceSettings Performance { get; init; } = new();
    public ReportingSettings Reporting { get; init; } = new();
    public RestoreDefaultsSettings RestoreDefaults { get; init; } = new();
    public LoggingSettings Logging { get; init; } = new();
    /// <summary>Пароль администратора программы; окну уходит без секретов.</summary>
    public AdministrationSettings Administration { get; init; } = new();
}
