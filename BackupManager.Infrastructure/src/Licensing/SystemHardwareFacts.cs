/*
 * Reads hardware serial numbers and keeps the result under a lock. Read returns a cached complete
 * reading at once. Otherwise it reads up to three times, two seconds apart, and caches whatever
 * the last attempt gave. An incomplete cached reading is read again on the next call. On Windows,
 * ReadOnce reads four WMI items one at a time and records each failure in Problem without
 * aborting. On Linux it reads two DMI files, and on other systems it returns an empty reading
 * marked complete.
 */
using System.Management;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Licensing;
using Microsoft.Extensions.Logging;

namespace BackupManager.Infrastructure.Licensing;

/// <summary>
/// Чтение серийных номеров железа на хосте. Только чтение штатных системных счётчиков, ничего
/// не записывается и не меняется. Windows: WMI-классы материнской платы, процессора и серийник
/// диска, содержащего системный раздел. Linux: <c>/sys/class/dmi/id/*</c>.
/// </summary>
public sealed class SystemHardwareFacts : IHardwareFacts
{
    private readonly ILogger<SystemHardwareFacts> _logger;
    /// <summary>
    /// Only a complete reading short-circuits Read; an incomplete one is replaced on the next call.
    /// </summary>
    private HardwareReading? _cached;
    private readonly object _gate = new();

    public SystemHardwareFacts(ILogger<SystemHardwareFacts> logger)
    {
        _logger = logger;
    }

    public HardwareReading Read()
    {
        // The lock also covers the retries, so a concurrent caller waits through up to two
        // 2-second sleeps plus the reads instead of starting its own.
        lock (_gate)
        {
            if (_cached is { Complete: true })
                return _cached;

            // Неполное чтение повторяется до трёх раз с короткой паузой: часть номеров бывает
            // недоступна лишь при первом запросе.
            var reading = new HardwareReading(HardwareFacts.Empty, false, "номера не читались");
            // Example: attempts 1 and 2 incomplete, attempt 3 complete gives two warnings, two
            // sleeps and a complete cached reading. If all three are incomplete, the third is
            // cached and returned, with no sleep after it.
            for (var attempt = 1; attempt <= 3; attempt++)
            {
                reading = ReadOnce();
                if (reading.Complete)
                    break;
                _logger.LogWarning(
                    "Номера железа прочитаны не полностью (попытка {Attempt} из 3): {Problem}",
                    attempt, reading.Problem);
                if (attempt < 3)
                    Thread.Sleep(TimeSpan.FromSeconds(2));
            }
            _cached = reading;
            return reading;
        }
    }

    private HardwareReading ReadOnce()
    {
        if (OperatingSystem.IsWindows())
            return ReadWindows();

        if (OperatingSystem.IsLinux())
            return ReadLinux();

        // No facts but Complete is true, so this reading is cached and never retried.
        return new HardwareReading(HardwareFacts.Empty, true);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static HardwareReading ReadWindows()
    {
        var facts = new List<HardwareFact>();
        var problems = new List<string>();

        Add("board-uuid", () => First("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID"));
        Add("board-serial", () => First("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber"));
        Add("disk-serial", SystemDiskSerial);
        Add("cpu-id", () => First("SELECT ProcessorId FROM Win32_Processor", "ProcessorId"));

        // Complete only when no item threw; an item whose read returned null still counts as read
        // and is stored with a null value.
        return new HardwareReading(new HardwareFacts(facts),
            problems.Count == 0, problems.Count == 0 ? null : string.Join("; ", problems));

        // Чтение по одному пункту: нечитаемый пункт не роняет сверку целиком, а его причина
        // заносится в Problem.
        void Add(string name, Func<string?> read)
        {
            try
            {
                facts.Add(new HardwareFact(name, read()));
            }
            catch (Exception ex) when (ex is ManagementException or System.Runtime.InteropServices.COMException
                                       or UnauthorizedAccessException or InvalidOperationException)
            {
                // Only the listed exception types are recorded; any other exception from a read
                // escapes Read and leaves the cache unchanged.
                problems.Add($"{name}: {ex.Message}");
            }
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string? First(string query, string property)
    {
        // Only the first returned object is used and disposed; null when the query yields nothing
        // or the property is null.
        using var searcher = new ManagementObjectSearcher(query);
        using var objects = searcher.Get();
        foreach (var obj in objects)
        {
            using (obj)
                return obj[property]?.ToString();
        }
        return null;
    }

    /// <summary>
    /// Серийник диска, содержащего системный раздел (<c>%SystemDrive%</c>, по умолчанию <c>C:</c>),
    /// через цепочку <c>Win32_LogicalDiskToPartition</c> и <c>Win32_DiskDriveToDiskPartition</c>.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string? SystemDiskSerial()
    {
        // A value like "C:\" is trimmed to "C:" to match the DeviceID form used in the WQL key.
        var systemDrive = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").TrimEnd('\\');
        using var logicalDiskSearch = new ManagementObjectSearcher(
            "ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + systemDrive + "'} " +
            "WHERE AssocClass=Win32_LogicalDiskToPartition");
        foreach (var partition in logicalDiskSearch.Get())
        {
            using (partition)
            {
                var deviceId = partition["DeviceID"]?.ToString();
                if (deviceId is null)
                    continue;
                // Single quotes in the partition's DeviceID are escaped before it is placed inside
                // the quoted WQL key.
                using var diskSearch = new ManagementObjectSearcher(
                    "ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + deviceId.Replace("'", "\\'", StringComparison.Ordinal) + "'} " +
                    "WHERE AssocClass=Win32_DiskDriveToDiskPartition");
                // The first associated disk ends the whole search, and later partitions are not
                // examined.
                foreach (var disk in diskSearch.Get())
                {
                    using (disk)
                        return disk["SerialNumber"]?.ToString();
                }
            }
        }
        // No partition or disk found gives null, which Add stores as a fact with a null value
        // rather than a problem.
        return null;
    }

    private static HardwareReading ReadLinux()
    {
        // Номера процессора на Linux нет — пункт cpu-id пропущен.
        var facts = new List<HardwareFact>
        {
            new("board-uuid", ReadSysFile("/sys/class/dmi/id/product_uuid")),
            new("board-serial", ReadSysFile("/sys/class/dmi/id/board_serial")),
        };
        // Marked complete even when both files are missing, since ReadSysFile turns absence and
        // read errors into null values.
        return new HardwareReading(new HardwareFacts(facts), true);
    }

    internal static string? ReadSysFile(string path)
    {
        try
        {
            // Trim removes the trailing newline that sysfs attribute files end with.
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
