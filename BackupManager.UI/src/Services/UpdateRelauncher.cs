/*
 * Start launches a hidden PowerShell one-liner that waits for this process to exit. It then gives
 * the BackupManager service up to 2 minutes to leave Running and up to 30 minutes to return to
 * Running, and finally starts this same executable again. Only a failure to launch PowerShell,
 * reported as Win32Exception, is caught and logged; the script's own outcome is not observed.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace BackupManager.UI.Services;

/// <summary>
/// Открывает окно снова после установки обновления: отдельный скрытый процесс ждёт, пока окно
/// закроется, служба остановится для установки и запустится уже новой версией.
/// </summary>
public static class UpdateRelauncher
{
    public static void Start(ILogger logger)
    {
        var path = Environment.ProcessPath;
        // Without a known executable path there is nothing to relaunch, so nothing is started.
        if (path is null) return;
        // Single quotes in the path are doubled so the single-quoted PowerShell string stays
        // intact.
        var script =
            $"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; " +
            "$until = (Get-Date).AddMinutes(2); " +
            "while ((Get-Service BackupManager).Status -eq 'Running' -and (Get-Date) -lt $until) { Start-Sleep 2 }; " +
            "$until = (Get-Date).AddMinutes(30); " +
            "while ((Get-Service BackupManager).Status -ne 'Running' -and (Get-Date) -lt $until) { Start-Sleep 5 }; " +
            $"Start-Process -FilePath '{path.Replace("'", "''")}'";
        try
        {
            Process.Start(new ProcessStartInfo("powershell.exe")
            {
                ArgumentList = { "-NoProfile", "-WindowStyle", "Hidden", "-Command", script },
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            logger.LogInformation("Окно откроется снова, когда служба запустится после обновления");
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            logger.LogWarning("Перезапуск окна после обновления не подготовлен: {Message}", ex.Message);
        }
    }
}
