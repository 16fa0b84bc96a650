using System.Management;
using BackupManager.Core.Abstractions;
using Microsoft.Extensions.Logging;

namespace BackupManager.Infrastructure.FileSystem;

/// <summary>
/// Снимки томов одного запуска: пути источников переводятся в пути внутри снимков и обратно;
/// по окончании снимки удаляются.
/// </summary>
public sealed class ShadowCopySet(
    Dictionary<string, (string Id, string Device)> snapshots,
    IReadOnlyList<ShadowCopySkip> unsupported,
    ILogger logger) : IShadowCopySet
{
    /// <inheritdoc />
    public IReadOnlyList<ShadowCopySkip> Unsupported => unsupported;

    /// <inheritdoc />
    public IReadOnlyList<string> Volumes => snapshots.Keys.ToList();

    /// <inheritdoc />
    public string? Map(string originalPath)
    {
        var full = Path.GetFullPath(originalPath);
        var root = Path.GetPathRoot(full);
        return root is not null && snapshots.TryGetValue(root, out var snapshot)
            ? snapshot.Device.TrimEnd('\\') + @"\" + full[root.Length..]
            : null;
    }

    /// <inheritdoc />
    public string? ToOriginal(string snapshotPath)
    {
        foreach (var (root, snapshot) in snapshots)
        {
            var device = snapshot.Device.TrimEnd('\\');
            if (snapshotPath.StartsWith(device, StringComparison.OrdinalIgnoreCase)
                && (snapshotPath.Length == device.Length || snapshotPath[device.Length] == '\\'))
            {
                return root + snapshotPath[device.Length..].TrimStart('\\');
            }
        }
        return null;
    }

    public async ValueTask DisposeAsync()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }
        foreach (var (root, snapshot) in snapshots)
        {
            try
            {
                await Task.Run(() =>
                {
                    if (!OperatingSystem.IsWindows()) return;
                    using var shadow = new ManagementObject(@"root\cimv2", $"Win32_ShadowCopy.ID='{snapshot.Id}'", null);
                    shadow.Delete();
                });
            }
            catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
            {
                // Неудалённый снимок Windows удалит сама при нехватке места; копия от этого не страдает.
                logger.LogWarning("Теневая копия тома {Volume} не удалена: {Message}", root, ex.Message);
            }
        }
        snapshots.Clear();
    }
}
