/*
 * Becomes the Payload JSON of a MachineJobsStateFile, which the machine signs with its key.
 */
namespace BackupManager.Application.Reporting;

/// <summary>Что машина сообщает центру о заданиях: какой файл применён, чем кончилась сверка, её задания.</summary>
public sealed record MachineJobsState
{
    public string MachineName { get; init; } = string.Empty;
    public string MachineKeyTag { get; init; } = string.Empty;
    public string AppVersion { get; init; } = string.Empty;
    public DateTimeOffset ReportedAtUtc { get; init; }
    public bool ManagementAllowed { get; init; }
    public long AppliedSerial { get; init; }
    public DateTimeOffset? AppliedAtUtc { get; init; }
    /// <summary>
    /// Holds one of the HubJobSyncStatuses strings and starts as Idle.
    /// </summary>
    public string Status { get; init; } = HubJobSyncStatuses.Idle;
    public string? Message { get; init; }
    /// <summary>
    /// Null unless set, and kept apart from AppliedSerial, so both serials can be reported
    /// together.
    /// </summary>
    public long? FailedSerial { get; init; }
    public IReadOnlyList<MachineJobInfo> Jobs { get; init; } = [];
}
