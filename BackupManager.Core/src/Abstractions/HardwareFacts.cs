/*
 * Wraps the list of hardware facts and is carried inside HardwareReading.
 */
using BackupManager.Core.Licensing;

namespace BackupManager.Core.Abstractions;

/// <summary>Номера оборудования компьютера.</summary>
public sealed record HardwareFacts(IReadOnlyList<HardwareFact> Facts)
{
    /// <summary>
    /// A single shared instance holding no facts.
    /// </summary>
    public static HardwareFacts Empty { get; } = new([]);
}
