using System.IO;

namespace BackupManager.UI.Services;

/// <summary>
/// Объём сетевых хранилищ, каким его видит сеанс пользователя: служба по FTP объёма NAS не узнаёт,
/// а у пользователя тот же NAS бывает подключён сетевым диском. Раз в 10 минут окно сообщает
/// службе размер и свободное место таких дисков.
/// </summary>
public sealed class SessionCapacityProbe(ServiceConnection connection)
{
    /// <summary>Чаще служба сообщения от одного узла не принимает.</summary>
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(10);

    private long? _lastRunTicks;
    private bool _running;

    public async Task RunIfDueAsync()
    {
        var now = Environment.TickCount64;
        if (_running || _lastRunTicks is { } last && now - last < Interval.TotalMilliseconds) return;
        _running = true;
        _lastRunTicks = now;
        try
        {
            var hosts = await connection.TryInvokeAsync(static (client, token) => client.GetCapacityHostsAsync(token));
            if (hosts is null || hosts.Count == 0) return;
            // Сетевые диски могут отвечать медленно — опрос не в потоке окна.
            var drives = await Task.Run(NetworkDrives);
            foreach (var host in hosts)
            {
                if (drives.FirstOrDefault(d => string.Equals(d.Server, host.Trim(), StringComparison.OrdinalIgnoreCase)) is { Server: not null } drive)
                    await connection.TryInvokeAsync((client, token) => client.ReportObservedCapacityAsync(host, drive.Total, drive.Free, token));
            }
        }
        finally
        {
            _running = false;
        }
    }

    private static List<(string? Server, long Total, long Free)> NetworkDrives()
    {
        var drives = new List<(string?, long, long)>();
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Network))
        {
            try
            {
                if (!drive.IsReady) continue;
                var unc = NetworkPaths.ToServicePath(drive.Name);
                drives.Add((unc.TrimStart('\\').Split('\\')[0], drive.TotalSize, drive.AvailableFreeSpace));
            }
            catch (IOException)
            {
                // Недоступный диск пропускается.
            }
        }
        return drives;
    }
}
