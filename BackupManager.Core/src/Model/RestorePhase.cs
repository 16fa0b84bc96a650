/*
 * Phase of a restore, reported through RestoreProgress.Phase.
 */
namespace BackupManager.Core.Model;

public enum RestorePhase
{
    Preparing,
    Downloading,
    ValidatingArchive,
    ReadingMetadata,
    Extracting,
    RestoringDatabases,
    CleaningUp,
    Completed
}
