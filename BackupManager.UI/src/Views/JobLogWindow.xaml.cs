using System.Windows;
using BackupManager.UI.Services;
using BackupManager.UI.ViewModels;

namespace BackupManager.UI.Views;

/// <summary>
/// Окно с подробным журналом запусков задания.
/// </summary>
public partial class JobLogWindow : Window
{
    public JobLogWindow()
    {
        InitializeComponent();
        DarkTitleBar.Attach(this);
    }

    /// <summary>
    /// Открывает окно с полным журналом запусков одного задания.
    /// </summary>
    public static async Task ShowForJobAsync(
        ServiceConnection connection,
        IDialogService dialogs,
        Guid jobId,
        string jobName)
    {
        var report = new JobLogViewModel(connection, dialogs, jobId, jobName);
        // The log is loaded before the window opens, so the dialog never shows an empty list while
        // loading; a slow call delays the window.
        await report.RefreshAsync();
        // ShowDialog blocks until the window closes, so the returned task completes only after the
        // user dismisses it.
        new JobLogWindow { DataContext = report, Owner = System.Windows.Application.Current.MainWindow }.ShowDialog();
    }
}
