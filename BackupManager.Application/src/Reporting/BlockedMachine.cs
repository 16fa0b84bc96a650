namespace BackupManager.Application.Reporting;

/// <summary>Машина, которой центр запретил копии: по имени и, если известна, по метке её ключа.</summary>
public sealed record BlockedMachine
{
    public string MachineName { get; init; } = string.Empty;
    public string? KeyTag { get; init; }
    public string? ClientName { get; init; }
    public string? Reason { get; init; }
    public DateTimeOffset BlockedAtUtc { get; init; }
}
