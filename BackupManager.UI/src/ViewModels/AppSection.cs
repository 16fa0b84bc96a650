/*
 * The main window's sections, five values in declared order.
 */
namespace BackupManager.UI.ViewModels;

/// <summary>Разделы главного окна.</summary>
public enum AppSection
{
    Dashboard,
    Jobs,
    Restore,
    Reports,
    Settings
}
