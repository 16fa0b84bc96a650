/*
 * Immutable update-check settings: product, installed version, state and download paths, timeouts
 * and manifest address.
 */
using System;
using BackupManager.Core;

namespace BackupManager.Application.Updates;

public sealed record UpdateOptions
{
    /// <summary>
    /// Static, so one hourly interval holds for every options instance.
    /// </summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(1);

    public required SiteProduct Product { get; init; }
    public required string ProductName { get; init; }
    public required Version CurrentVersion { get; init; }
    public required string StateFile { get; init; }
    public required string DownloadDirectory { get; init; }
    public TimeSpan WindowsCloseTimeout { get; init; } = TimeSpan.FromSeconds(60);
    public TimeSpan InstallerExitTimeout { get; init; } = TimeSpan.FromMinutes(30);
    public bool InformationOnly { get; init; }
    /// <summary>Адрес манифеста из конфигурации службы; пусто — адрес на сайте продукта.</summary>
    public string? ManifestAddress { get; init; }
    /// <summary>
    /// Built anew on each read; a blank or whitespace address uses the product site's manifest, and
    /// a malformed address makes the Uri constructor throw.
    /// </summary>
    public Uri ManifestUrl => new(string.IsNullOrWhiteSpace(ManifestAddress) ? DralaRexSite.UpdateManifestFor(Product) : ManifestAddress);
}
