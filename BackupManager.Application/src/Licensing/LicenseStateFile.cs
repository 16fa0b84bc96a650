using BackupManager.Core.Licensing;

namespace BackupManager.Application.Licensing;

/// <summary>
/// Stored license and trial state; every member is nullable, so a file written before a field
/// existed still reads, leaving that field null.
/// </summary>
internal sealed record LicenseStateFile
{
    public string? MachineKey { get; init; }

    public MachineGrant? Grant { get; init; }

    public List<HardwareFact>? KnownHardware { get; init; }

    public DateTimeOffset? ClockMarkUtc { get; init; }

    // Последняя успешная proof-of-possession сверка лицензии с сервером.
    public DateTimeOffset? OnlineCheckedAtUtc { get; init; }

    // Попытка триал-запроса: пауза, доступ до подтверждения, последний исход.
    public DateTimeOffset? TrialRequestedAtUtc { get; init; }
    public DateTimeOffset? TrialAttemptAtUtc { get; init; }
    /// <summary>
    /// Free-form trial outcome text; the shown code puts no fixed set of values on it.
    /// </summary>
    public string? TrialStatus { get; init; }
    public string? TrialConfirmUrl { get; init; }
    public string? OnlineMessage { get; init; }
}
