/*
 * Implements the window's dialog service on top of WPF. Messages and confirmations go through the
 * app's own MessageWindow with a matching kind. File and folder pickers are the standard dialogs,
 * owned by MessageWindow.OwnerWindow(). Folders and URLs are opened through the Windows shell.
 */
using System.Diagnostics;
using System.IO;
using BackupManager.UI.Views;
using Microsoft.Win32;

namespace BackupManager.UI.Services;

/// <summary>Диалоги окна: свои окна сообщений, стандартные окна выбора файлов и папок, проводник и браузер.</summary>
public sealed class DialogService : IDialogService
{
    public void ShowError(string message, string title) => MessageWindow.Show(message, title, MessageWindowKind.Error);

    public void ShowWarning(string message, string title) => MessageWindow.Show(message, title, MessageWindowKind.Warning);

    public void ShowInformation(string message, string title) => MessageWindow.Show(message, title, MessageWindowKind.Information);

    /// <summary>
    /// Only Confirm passes confirm: true and returns MessageWindow's answer; the other message
    /// methods discard it.
    /// </summary>
    public bool Confirm(string message, string title) => MessageWindow.Show(message, title, MessageWindowKind.Question, confirm: true);

    public void CopyToClipboard(string text)
    {
        // Буфер обмена бывает занят другой программой — тогда копирование просто не состоится.
        try { System.Windows.Clipboard.SetText(text); }
        catch (System.Runtime.InteropServices.COMException) { }
    }

    /// <summary>
    /// A missing folder returns false without starting anything; errors from Process.Start are not
    /// caught and reach the caller.
    /// </summary>
    public bool OpenFolder(string path)
    {
        if (!Directory.Exists(path)) return false;
        Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
        return true;
    }

    /// <summary>
    /// The URL goes to the shell with no check, so the shell decides which program handles it.
    /// </summary>
    public void OpenUrl(string url) => Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });

    public string? PickFileToOpen(string title, string filter, string? initialDirectory = null)
    {
        var dialog = new OpenFileDialog { Title = title, Filter = filter };
        // A missing or null initial directory is ignored, and the dialog keeps its own default
        // location.
        if (initialDirectory is not null && Directory.Exists(initialDirectory)) dialog.InitialDirectory = initialDirectory;
        // ShowDialog returns a nullable bool; cancel or close gives false or null, and the method
        // returns null.
        return dialog.ShowDialog(MessageWindow.OwnerWindow()) == true ? dialog.FileName : null;
    }

    public string? PickFileToSave(string title, string filter, string defaultName)
    {
        var dialog = new SaveFileDialog { Title = title, Filter = filter, FileName = defaultName };
        return dialog.ShowDialog(MessageWindow.OwnerWindow()) == true ? dialog.FileName : null;
    }

    public string? PickFolder(string title, string? initialPath)
    {
        var dialog = new OpenFolderDialog { Title = title };
        if (initialPath is not null && Directory.Exists(initialPath)) dialog.InitialDirectory = initialPath;
        return dialog.ShowDialog(MessageWindow.OwnerWindow()) == true ? dialog.FolderName : null;
    }

    /// <summary>
    /// The blocked-client window is modal, so the call returns only after the user closes it.
    /// </summary>
    public void ShowClientBlocked(string reason)
        => new ClientBlockedWindow(reason) { Owner = MessageWindow.OwnerWindow() }.ShowDialog();

    public void ShowLicenseRequired(string message) => MessageWindow.Show(message, "Нужна полная версия", MessageWindowKind.Warning);
}
