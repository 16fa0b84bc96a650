/*
 * A storage usage measurement that ClientIdentitySignature.SignStorageUsage signs whole, after
 * setting PublicKey and clearing Signature, so every property here is covered by the signature.
 */
namespace BackupManager.Application.Reporting;

/// <summary>Замер занятости хранилища копиями задания; подписывается ключом машины.</summary>
public sealed record StorageUsageReport
{
    public Guid ReportId { get; init; }
    public DateTimeOffset MeasuredAtUtc { get; init; }
    public string? ClientName { get; init; }
    public string MachineName { get; init; } = string.Empty;
    public Guid JobId { get; init; }
    public string JobName { get; init; } = string.Empty;

    /// <summary><c>host:port</c> хранилища.</summary>
    public string StorageHost { get; init; } = string.Empty;
    public long OursBytes { get; init; }
    public long? TotalBytes { get; init; }
    public long? FreeBytes { get; init; }
    public string? CapacitySource { get; init; }
    public string? StorageId { get; init; }
    public string AppVersion { get; init; } = string.Empty;

    public string? PublicKey { get; init; }
    public string? Signature { get; init; }

    /// <summary>
    /// The name sorts by UTC measurement time and stays unique per report through ReportId in N
    /// format (32 hex digits, no dashes), giving {yyyyMMdd-HHmmss}_{safe machine}_{id}.usage.json.
    /// </summary>
    public string BuildFileName() => $"{MeasuredAtUtc.UtcDateTime:yyyyMMdd-HHmmss}_{ReportFiles.Safe(MachineName)}_{ReportId:N}.usage.json";
}
