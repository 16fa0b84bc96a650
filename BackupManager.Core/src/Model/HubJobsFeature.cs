namespace BackupManager.Core.Model;

/// <summary>Управление заданиями из центра в этой сборке.</summary>
public static class HubJobsFeature
{
    public static bool Enabled => true;
}
