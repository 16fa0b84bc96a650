/*
 * Registers DatabaseBackupService as the one shared IDatabaseBackup for the container and returns
 * the collection for chaining.
 */
using BackupManager.Core.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace BackupManager.Databases;

/// <summary>Регистрация бэкапа баз данных в DI.</summary>
public static class DatabaseServiceCollectionExtensions
{
    public static IServiceCollection AddDatabaseBackup(this IServiceCollection services)
    {
        services.AddSingleton<IDatabaseBackup, DatabaseBackupService>();
        return services;
    }
}
