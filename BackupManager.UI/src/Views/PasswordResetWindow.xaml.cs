/*
 * Resets the administrative password through the service. The click handler checks length and
 * match locally, connects if needed, sends the login and trimmed new password, then either shows
 * an error or reveals the returned recovery code. Every click starts by hiding the previous error.
 */
using System.Windows;
using BackupManager.Core.Ipc;
using BackupManager.Infrastructure.Ipc;
using BackupManager.UI.Services;

namespace BackupManager.UI.Views;

/// <summary>
/// Сброс административного пароля через службу; после сброса показывается новый код
/// восстановления.
/// </summary>
public partial class PasswordResetWindow : Window
{
    private readonly ServiceConnection _connection;

    public PasswordResetWindow(ServiceConnection connection)
    {
        InitializeComponent();
        DarkTitleBar.Attach(this);

        _connection = connection;
        Loaded += (_, _) => PasswordBox.Focus();
    }

    private async void OnResetClick(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;

        // Проверка на стороне клиента — только для быстрой подсказки.
        if (PasswordBox.Password.Trim().Length < 8)
        {
            // Length is counted after trimming, so "  abc1234  " has 7 characters and is rejected.
            ShowError("Пароль должен быть не короче 8 знаков.");
            return;
        }

        // The boxes are compared untrimmed, so a trailing space in only one box fails here,
        // although the password sent is trimmed.
        if (!string.Equals(PasswordBox.Password, RepeatBox.Password, StringComparison.Ordinal))
        {
            ShowError("Пароль и повтор не совпадают.");
            return;
        }

        // Disabling the button blocks a second request while one is running; the finally block
        // re-enables it on every exit, including early returns and exceptions.
        ResetButton.IsEnabled = false;
        try
        {
            if (_connection.State != ServiceConnectionState.Connected)
            {
                await _connection.ConnectAsync();
            }

            var request = new PasswordResetRequest
            {
                Login = LoginBox.Text.Trim(),
                NewPassword = PasswordBox.Password.Trim(),
            };
            var result = await _connection.TryInvokeAsync(
                (client, token) => client.ResetAdminPasswordAsync(request, token));

            // A null result is reported as an unavailable service.
            if (result is null)
            {
                ShowError("Служба недоступна — пароль не сброшен. Проверьте, что служба «MilaNor» запущена.");
                return;
            }

            if (!result.Succeeded)
            {
                ShowError(result.Message);
                return;
            }

            CodeBox.Text = result.RecoveryCode ?? string.Empty;
            DonePanel.Visibility = Visibility.Visible;
            // The reset button is hidden once the code is shown, so this window resets only once.
            ResetButton.Visibility = Visibility.Collapsed;
            PasswordBox.Clear();
            RepeatBox.Clear();
        }
        finally
        {
            ResetButton.IsEnabled = true;
        }
    }

    private void OnCopyClick(object sender, RoutedEventArgs e)
    {
        new DialogService().CopyToClipboard(CodeBox.Text);
    }

    private void ShowError(string text)
    {
        ErrorText.Text = text;
        ErrorText.Visibility = Visibility.Visible;
    }
}
