namespace BackupManager.Application.Reporting;

/// <summary>Исход последней сверки заданий центра (<see cref="HubJobSyncState.Status"/>).</summary>
public static class HubJobSyncStatuses
{
    public const string Idle = "idle";
}
