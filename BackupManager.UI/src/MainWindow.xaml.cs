/*
 * Main window whose code-behind keeps the view in step with MainViewModel. It tells the model
 * whether the window is actually visible, checks the navigation button that matches
 * CurrentSection, and shows the update prompt when the model requests it. Subscriptions move with
 * DataContext. Closing by the cross only hides the window, and CloseForReal is the way to close
 * it.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using BackupManager.UI.Services;
using BackupManager.UI.ViewModels;
using BackupManager.UI.Views;

namespace BackupManager.UI;

/// <summary>Главное окно с боковой панелью разделов.</summary>
public partial class MainWindow : Window
{
    /// <summary>Свернуть в лоток вместо закрытия по крестику.</summary>
    public bool MinimizeToTray { get; set; } = true;

    public MainWindow()
    {
        InitializeComponent();
        DarkTitleBar.Attach(this);

        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        VersionText.Text = version is null ? "BACKUPPER" : $"BACKUPPER {version.Major}.{version.Minor}";

        // Модель узнаёт, видно ли окно: и при скрытии в лоток, и при сворачивании.
        IsVisibleChanged += (_, _) => ReportVisibility();
        // Both events are needed: hiding to the tray changes IsVisible, while minimizing changes
        // only WindowState.
        StateChanged += (_, _) => ReportVisibility();

        // App assigns DataContext after the constructor, so the subscriptions are made there, and
        // they are dropped from the old model if it is ever replaced.
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is MainViewModel previous)
        {
            previous.PropertyChanged -= OnViewModelPropertyChanged;
            previous.Update.PromptRequested -= OnUpdatePromptRequested;
        }
        if (e.NewValue is MainViewModel current)
        {
            current.PropertyChanged += OnViewModelPropertyChanged;
            current.Update.PromptRequested += OnUpdatePromptRequested;
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MainViewModel.CurrentSection) || sender is not MainViewModel model) return;
        // Any section not listed falls through to the settings button.
        RadioButton active = model.CurrentSection switch
        {
            AppSection.Dashboard => NavDashboard,
            AppSection.Jobs => NavJobs,
            AppSection.Restore => NavRestore,
            AppSection.Reports => NavReports,
            _ => NavSettings,
        };
        active.IsChecked = true;
    }

    /// <summary>
    /// This flag blocks a second prompt while one is already open, since the async handler can be
    /// re-entered during its await.
    /// </summary>
    private bool _updatePromptOpen;

    private async void OnUpdatePromptRequested(object? sender, EventArgs e)
    {
        // Requests that arrive while the window is hidden or minimized are dropped here, not
        // queued.
        if (_updatePromptOpen || !IsVisible || WindowState == WindowState.Minimized) return;
        if (sender is not UpdateViewModel update || update.PendingPromptVersion is not { } version) return;

        _updatePromptOpen = true;
        try
        {
            var choice = UpdatePromptWindow.Ask(this, update.PromptText);
            // The choice is recorded before any install starts; "Later" sets remindLater to true.
            update.MarkPrompted(version, remindLater: choice == UpdatePromptChoice.Later);
            if (choice == UpdatePromptChoice.Install)
                await update.InstallFromPromptAsync();
        }
        finally
        {
            // The flag is reset in finally, so a failed install does not block future prompts.
            _updatePromptOpen = false;
        }
    }

    private void ReportVisibility()
        => (DataContext as MainViewModel)?.SetWindowVisible(IsVisible && WindowState != WindowState.Minimized);

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (MinimizeToTray)
        {
            // Cancelling the close and hiding keeps the application running in the tray.
            e.Cancel = true;
            Hide();
            return;
        }

        base.OnClosing(e);
    }

    /// <summary>Полное закрытие окна — из меню лотка или команды «Выход».</summary>
    public void CloseForReal()
    {
        // The flag is cleared first so that OnClosing lets this close go through.
        MinimizeToTray = false;
        Close();
    }
}
