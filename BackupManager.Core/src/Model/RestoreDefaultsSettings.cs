/*
 * Starting checkbox values for a restore: archive verification and timestamp preservation on,
 * overwriting off.
 */
namespace BackupManager.Core.Model;

/// <summary>Отметки, с которыми открывается восстановление.</summary>
public sealed record RestoreDefaultsSettings
{
    public bool VerifyArchive { get; init; } = true;
    public bool Overwrite { get; init; }
    public bool PreserveTimestamps { get; init; } = true;
}
