using System.Management;
using System.Runtime.Versioning;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Errors;
using Microsoft.Extensions.Logging;

namespace BackupManager.Infrastructure.FileSystem;

/// <summary>
/// Теневые копии томов (VSS) через WMI <c>Win32_ShadowCopy</c>: по одному снимку на каждый локальный том
/// источников. Сетевые папки и любые пути вне Windows возвращаются как неподдерживаемые — с причиной.
/// </summary>
public sealed class ShadowCopyService(ILogger<ShadowCopyService> logger) : IShadowCopyService
{
    /// <inheritdoc />
    public async Task<IShadowCopySet> CreateAsync(IReadOnlyList<string> paths, CancellationToken cancellationToken)
    {
        var unsupported = new List<ShadowCopySkip>();
        if (!OperatingSystem.IsWindows())
        {
            unsupported.AddRange(paths.Select(p => new ShadowCopySkip(p, "теневые копии томов есть только в Windows")));
            return new ShadowCopySet(new Dictionary<string, (string, string)>(), unsupported, logger);
        }

        var volumes = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths)
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\", StringComparison.Ordinal))
            {
                unsupported.Add(new ShadowCopySkip(path, "сетевая папка: снимок делается только для локальных дисков"));
                continue;
            }
            if (!volumes.TryGetValue(root, out var list))
            {
                volumes[root] = list = [];
            }
            list.Add(path);
        }

        var snapshots = new Dictionary<string, (string Id, string Device)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var (root, volumePaths) in volumes)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Создание снимка блокирует поток на время работы VSS (секунды).
                var (id, device, problem) = await Task.Run(() => OperatingSystem.IsWindows() ? Create(root) : default, cancellationToken);
                if (problem is not null)
                {
                    unsupported.AddRange(volumePaths.Select(p => new ShadowCopySkip(p, $"снимок тома {root} не создан: {problem}")));
                    continue;
                }
                snapshots[root] = (id!, device!);
                logger.LogInformation("Теневая копия тома {Volume} создана: {Device}", root, device);
            }
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
            await new ShadowCopySet(snapshots, unsupported, logger).DisposeAsync();
            throw new ShadowCopyException($"служба теневого копирования не ответила: {ex.Message}", ex);
        }
        catch
        {
            await new ShadowCopySet(snapshots, unsupported, logger).DisposeAsync();
            throw;
        }

        return new ShadowCopySet(snapshots, unsupported, logger);
    }

    [SupportedOSPlatform("windows")]
    private static (string? Id, string? Device, string? Problem) Create(string volume)
    {
        using var shadowClass = new ManagementClass(@"root\cimv2", "Win32_ShadowCopy", null);
        using var input = shadowClass.GetMethodParameters("Create");
        input["Volume"] = volume;
        input["Context"] = "ClientAccessible";
        using var output = shadowClass.InvokeMethod("Create", input, null);
        var code = Convert.ToUInt32(output["ReturnValue"]);
        if (code != 0)
        {
            return (null, null, Describe(code));
        }

        var id = (string)output["ShadowID"];
        using var searcher = new ManagementObjectSearcher(@"root\cimv2", $"SELECT DeviceObject FROM Win32_ShadowCopy WHERE ID='{id}'");
        foreach (var shadow in searcher.Get())
        {
            using (shadow)
            {
                return (id, (string)shadow["DeviceObject"], null);
            }
        }
        return (null, null, "созданный снимок не найден");
    }

    private static string Describe(uint code) => code switch
    {
        1 => "нет прав (служба должна работать от имени системы)",
        3 => "том не найден",
        4 => "том не поддерживает теневые копии",
        6 => "не хватает места для снимка",
        8 => "достигнуто наибольшее число снимков тома",
        9 => "идёт другой снимок",
        10 or 11 or 12 => "поставщик теневых копий отказал",
        _ => $"код ошибки WMI {code}"
    };
}
