/*
 * Keeps the main window reachable from the notification area. The icon's double-click and its
 * "Открыть" item show and restore the window. "Выход" and the view model's update-exit request
 * close it for real and shut the WPF application down. The icon is a Windows Forms NotifyIcon that
 * stays visible until Dispose hides and releases it.
 */
using System.Windows;
using BackupManager.UI.ViewModels;

namespace BackupManager.UI.Services;

/// <summary>Значок в области уведомлений: окно, закрытое крестиком, живёт здесь.</summary>
public sealed class TrayIcon : IDisposable
{
    private readonly MainWindow _window;
    private readonly System.Windows.Forms.NotifyIcon _icon;

    public TrayIcon(MainWindow window, MainViewModel viewModel)
    {
        _window = window;
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Открыть", null, (_, _) => ShowWindow());
        menu.Items.Add("Выход", null, (_, _) => Exit());
        _icon = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "MilaNor",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.DoubleClick += (_, _) => ShowWindow();
        // Установщику обновления окно мешает — оно закрывается совсем, а не прячется в лоток.
        viewModel.ExitForUpdateRequested += (_, _) => _window.Dispatcher.InvokeAsync(Exit);
    }

    /// <summary>Показывает окно поверх остальных.</summary>
    public void ShowWindow()
    {
        _window.Show();
        // Show alone leaves a minimized window minimized, so its state is put back to Normal
        // before it is activated.
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    private void Exit()
    {
        // The window is closed through CloseForReal before Shutdown, rather than hidden to the
        // tray the way the close button does.
        _window.CloseForReal();
        System.Windows.Application.Current.Shutdown();
    }

    public void Dispose()
    {
        // Hiding first takes the icon out of the notification area before it is released.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
