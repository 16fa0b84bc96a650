/*
 * Holds one job as flat display values: its id, name, enabled and hub-managed flags, owning
 * client, and its sources, storage and schedule as strings, each string defaulting to empty.
 */
namespace BackupManager.Application.Reporting;

/// <summary>Задание машины в том виде, в каком его показывает центр.</summary>
public sealed record MachineJobInfo
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public bool Enabled { get; init; }
    public bool ManagedByHub { get; init; }
    public string? ClientName { get; init; }
    public string Sources { get; init; } = string.Empty;
    public string Storage { get; init; } = string.Empty;
    public string Schedule { get; init; } = string.Empty;
}
