/*
 * Pairs a database restore mode with its display title; ToString returns the title.
 */
namespace BackupManager.UI.ViewModels
{
    public sealed record DatabaseModeOption(DatabaseRestoreMode Value, string Title) { public override string ToString() => Title; }
}
