/*
 * One client entry of the block list; ClientBlockList.Find matches it by ClientName, trimmed and
 * case-insensitive.
 */
namespace BackupManager.Application.Reporting;

/// <summary>Клиент, которому центр запретил копии.</summary>
public sealed record BlockedClient
{
    public string ClientName { get; init; } = string.Empty;
    public string? Reason { get; init; }
    public DateTimeOffset BlockedAtUtc { get; init; }
}
