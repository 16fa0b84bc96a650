/*
 * Pairs an existing-files setting with its display title; ToString returns the title.
 */
namespace BackupManager.UI.ViewModels
{
    public sealed record ExistingFilesOption(ExistingFiles Value, string Title) { public override string ToString() => Title; }
}
