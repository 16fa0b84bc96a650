using Microsoft.Extensions.Logging;

namespace BackupManager.Infrastructure.Security;

/// <summary>Builds the platform specific <see cref="BackupManager.Core.Abstractions.ISecretStore"/>.</summary>
public static class SecretStoreFactory
{
    /// <summary>
    /// Returns the DPAPI-based store on Windows; a file-backed portable store elsewhere
    /// (used only for local development, production targets Windows).
    /// </summary>
    public static BackupManager.Core.Abstractions.ISecretStore Create(
        BackupManager.Core.Abstractions.IAppPaths paths,
        ILoggerFactory loggerFactory)
    {
        // The platform check decides which store exists, so secrets written by one store cannot be
        // read by the other.
        if (OperatingSystem.IsWindows())
        {
            return new DpapiSecretStore(paths, loggerFactory.CreateLogger<DpapiSecretStore>());
        }

        var logger = loggerFactory.CreateLogger<FileSecretStore>();
        logger.LogWarning(
            "Windows DPAPI недоступен в этой системе, используется файловое хранилище секретов. " +
            "Это режим разработки; рабочая установка выполняется на Windows");
        return new FileSecretStore(paths, logger);
    }
}
