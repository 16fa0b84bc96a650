/*
 * Gives view models one abstraction over messages, confirmations, file and folder pickers, the
 * clipboard and the Windows shell, so they never touch WPF windows directly.
 */
namespace BackupManager.UI.Services;

/// <summary>Сообщения, подтверждения, выбор файлов и папок, буфер обмена и оболочка Windows.</summary>
public interface IDialogService
{
    void ShowError(string message, string title);
    void ShowWarning(string message, string title);
    void ShowInformation(string message, string title);
    bool Confirm(string message, string title);
    void CopyToClipboard(string text);
    /// <summary><c>false</c> — папки больше нет.</summary>
    bool OpenFolder(string path);
    void OpenUrl(string url);
    /// <summary>
    /// Picker methods return null when the user cancels.
    /// </summary>
    string? PickFileToOpen(string title, string filter, string? initialDirectory = null);
    string? PickFileToSave(string title, string filter, string defaultName);
    string? PickFolder(string title, string? initialPath);
    void ShowClientBlocked(string reason);
    void ShowLicenseRequired(string message);
}
