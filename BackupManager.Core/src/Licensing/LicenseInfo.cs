/*
 * A snapshot of this computer's license for the window. It holds the state and whether backups may
 * run beyond the free edition's limits, plus the headline, problem and advice texts. It also
 * records where the license comes from, its dates, and the machine code with how that code was
 * formed.
 */
namespace BackupManager.Core.Licensing;

/// <summary>Лицензия этого компьютера, как её показывает окно.</summary>
public sealed record LicenseInfo
{
    public LicenseState State { get; init; }
    /// <summary>Разрешает ли лицензия копии без ограничений бесплатной редакции.</summary>
    public bool CanBackup { get; init; }
    public bool IsFreeEdition { get; init; }
    public bool IsTrial { get; init; }
    public bool IsEarlyAccess { get; init; }
    public bool NeedsAttention { get; init; }
    public string Headline { get; init; } = string.Empty;
    public string? Problem { get; init; }
    public string? Advice { get; init; }
    public string? Company { get; init; }
    public LicenseSource Source { get; init; }
    public string? CenterCode { get; init; }
    /// <summary>
    /// The center's own expiry, apart from ExpiresAtUtc; LimitedByGrant marks when ExpiresAtUtc
    /// comes from the center's grant.
    /// </summary>
    public DateTimeOffset? CenterLicenseExpiresAtUtc { get; init; }
    /// <summary>Срок ограничен разрешением центра (<see cref="ExpiresAtUtc"/>).</summary>
    public bool LimitedByGrant { get; init; }
    public DateTimeOffset? ExpiresAtUtc { get; init; }
    public DateTimeOffset? UpdatesUntilUtc { get; init; }
    public bool HasMachineKey { get; init; }
    public string MachineCode { get; init; } = string.Empty;
    /// <summary>
    /// Tells whether MachineCode was built from hardware serials or from a random installation
    /// number.
    /// </summary>
    public HardwareCodeKind MachineCodeKind { get; init; }
    /// <summary>
    /// A flags value, but LicenseModules defines only None, which LicensePolicy.Describe shows as a
    /// phrase.
    /// </summary>
    public LicenseModules Modules { get; init; }
    public string? OnlineMessage { get; init; }
    public string? TrialConfirmUrl { get; init; }
}
