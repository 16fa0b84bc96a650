namespace BackupManager.Core.Model;

/// <summary>Куда выкладываются отчёты для центра.</summary>
public enum ReportDestination
{
    JobStorage,
    DedicatedStorage
}
