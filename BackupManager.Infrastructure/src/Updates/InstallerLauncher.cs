using System.Diagnostics;
using BackupManager.Core.Updates;

namespace BackupManager.Infrastructure.Updates;

/// <summary>Запускает скачанный установщик Windows с ключами, которые передаёт служба обновления.</summary>
public sealed class InstallerLauncher : IInstallerLauncher
{
    /// <inheritdoc />
    public string? UnsupportedReason => OperatingSystem.IsWindows() || OperatingSystem.IsLinux()
        ? null
        : "установщик программы — для Windows, а служба работает в другой ОС";

    /// <inheritdoc />
    public IInstallerProcess Start(string installerPath, string arguments)
    {
        // Only Windows and Linux get past this point. Any other system gets an UpdateException
        // that carries the reason, instead of a failed process start.
        if (UnsupportedReason is { } reason)
        {
            throw new UpdateException($"Установщик не запущен: {reason}.", null);
        }
        if (!OperatingSystem.IsWindows())
            // Скачанный файл приходит без права на запуск.
            File.SetUnixFileMode(installerPath, File.GetUnixFileMode(installerPath) | UnixFileMode.UserExecute);
        // With UseShellExecute off, the file is started directly rather than through the shell. It
        // runs from its own folder, and a null process is treated as a failed start.
        var process = Process.Start(new ProcessStartInfo(installerPath, arguments)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(installerPath)!
        }) ?? throw new UpdateException($"Установщик {installerPath} не запустился.", null);
        return new InstallerProcess(process);
    }
}
