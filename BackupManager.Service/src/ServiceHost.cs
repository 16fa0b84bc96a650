using BackupManager.Infrastructure.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace BackupManager.Service;

/// <summary>
/// Сборка хоста службы: журнал, данные, компоненты, фоновая работа и канал для окна.
/// </summary>
public static class ServiceHost
{
    public const string ServiceName = "BackupManager";

    /// <summary>Шаблон строки журнала: окно отбирает предупреждения и ошибки по «[WRN]», «[ERR]», «[FTL]».</summary>
    public const string LogTemplate =
        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {RunTag}{Message:lj}{NewLine}{Exception}";

    /// <summary>Имя файла журнала службы (с датой, новый файл каждый день).</summary>
    public const string LogFilePrefix = "служба-";

    /// <summary>
    /// Собирает хост. Параметры (appsettings.json рядом с программой, командная строка): DataRoot — корень данных
    /// (по умолчанию общий каталог программ ОС), LicenseServiceUrl — адрес сервиса лицензий.
    /// </summary>
    public static IHost Build(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.Services.AddWindowsService(options => options.ServiceName = ServiceName);

        var root = builder.Configuration["DataRoot"];
        var paths = string.IsNullOrWhiteSpace(root) ? new AppPaths() : new AppPaths(root);

        var level = new LoggingLevelSwitch(LogEventLevel.Information);
        var logger = new LoggerConfiguration()
            .MinimumLevel.ControlledBy(level)
            .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .WriteTo.File(Path.Combine(paths.LogsDirectory, LogFilePrefix + ".log"),
                rollingInterval: RollingInterval.Day, outputTemplate: LogTemplate, shared: true)
            .CreateLogger();
        builder.Services.AddSerilog(logger, dispose: true);
        builder.Services.AddSingleton(level);

        builder.Services.AddBackupManager(paths, builder.Configuration);
        builder.Services.AddHostedService<ServiceWorker>();
        builder.Services.AddHostedService(provider => provider.GetRequiredService<PipeServer>());
        return builder.Build();
    }
}
