namespace BackupManager.Application.Reporting;

/// <summary>Исход последней сверки заданий центра (<see cref="HubJobSyncState.Status"/>).</summary>
public static class HubJobSyncStatuses
{
    public const string Idle = "idle";
    public const string Applied = "applied";
    public const string Error = "error";
    public const string Disabled = "disabled";
}
