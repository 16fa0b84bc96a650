using System.Collections.Concurrent;
using BackupManager.Core.Model;

namespace BackupManager.Application.Retention;

/// <summary>
/// Per-host capacity observed by an in-session agent. Deliberately not persisted: it
/// dies with the session. Entries expire so a host that stops reporting can never
/// masquerade as an absurdly full disk.
/// </summary>
public sealed class ObservedCapacityStore
{
    private readonly ConcurrentDictionary<string, (StorageCapacity Capacity, DateTimeOffset At)> _byHost =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>How long a once-observed figure stays believable. Covers a host that went
    /// quiet for a night without claiming emptiness forever.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(12);

    /// <summary>
    /// Minimum spacing between accepted reports from one host; reports arriving sooner
    /// are dropped.
    /// </summary>
    public static readonly TimeSpan MinInterval = TimeSpan.FromMinutes(10);

    /// <summary>Returns true when a report was stored and differs from the previous one.
    /// Not an error otherwise.</summary>
    public bool Report(string host, long totalBytes, long freeBytes, DateTimeOffset at)
    {
        // Rejects figures that cannot describe a disk: zero size, negative free space, or free
        // space exceeding size.
        if (string.IsNullOrWhiteSpace(host) || totalBytes <= 0 || freeBytes < 0 || freeBytes > totalBytes)
            return false;

        host = host.Trim();
        // A dropped early report leaves the stored figure and its timestamp untouched, so the
        // ten-minute spacing counts from the last accepted report, not the last attempt.
        if (_byHost.TryGetValue(host, out var previous) && at - previous.At < MinInterval)
            return false;
        // The read above and this write are not atomic, so two concurrent reports for one host can
        // both pass the spacing check; the later write wins.
        _byHost[host] = (new StorageCapacity(totalBytes, freeBytes, "windows-session"), at);
        // A size change always counts as a change; otherwise only a moved free figure does.
        if (previous.Capacity is { TotalBytes: var old } && old == totalBytes)
            return previous.Capacity.FreeBytes != freeBytes;
        return true;
    }

    /// <summary>
    /// A figure exactly twelve hours old is still returned; one tick later it reads as unknown.
    /// </summary>
    public StorageCapacity? TryGet(string host, DateTimeOffset now) =>
        _byHost.TryGetValue(host.Trim(), out var e) && now - e.At <= MaxAge ? e.Capacity : null;
}
