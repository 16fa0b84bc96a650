/*
 * Modal admin login dialog whose credentials are checked by the service. Prompt is the only way to
 * open it and returns true only after the service confirms the password. On failure the dialog
 * tells three cases apart: the service cannot be reached, no admin password has been set yet, or
 * the credentials are wrong.
 */
using System.Windows;
using System.Windows.Controls;
using BackupManager.Core.Security;
using BackupManager.UI.Services;

namespace BackupManager.UI.Views;

/// <summary>
/// Вход администратора программы: имя и пароль проверяет служба.
/// </summary>
public partial class AdminLoginWindow : Window
{
    private readonly ServiceConnection _connection;

    /// <summary>
    /// The constructor is private, so every caller goes through Prompt.
    /// </summary>
    private AdminLoginWindow(ServiceConnection connection)
    {
        InitializeComponent();
        DarkTitleBar.Attach(this);
        _connection = connection;
        Loaded += (_, _) => PasswordBox.Focus();
    }

    /// <summary>Возвращает <c>true</c>, когда пароль подтверждён.</summary>
    public static bool Prompt(ServiceConnection connection)
    {
        var window = new AdminLoginWindow(connection)
        {
            Owner = MessageWindow.OwnerWindow(),
        };
        // Without an owner window, the dialog is centred on the screen.
        if (window.Owner is null)
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // ShowDialog returns bool?, so closing by the cross (false or null) counts as a failed
        // login.
        return window.ShowDialog() == true;
    }

    private async void OnLoginClick(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(PasswordBox.Password))
        {
            ShowError("Введите пароль.");
            return;
        }

        // The button stays disabled while the check runs, which prevents overlapping submissions.
        // The finally block restores it in every case.
        LoginButton.IsEnabled = false;
        LoginButton.Content = "Проверка…";
        ErrorText.Visibility = Visibility.Collapsed;

        try
        {
            // The login is trimmed, but the password is sent exactly as typed.
            var login = LoginBox.Text.Trim();
            var password = PasswordBox.Password;

            if (await _connection.TryInvokeAsync((client, token) => client.VerifyAdminPasswordAsync(login, password, token)))
            {
                // Setting DialogResult closes the dialog and makes Prompt return true.
                DialogResult = true;
                return;
            }

            PasswordBox.Clear();
            PasswordBox.Focus();

            // After a false result, the connection state separates an unreachable service from a
            // rejected login.
            if (_connection.State != BackupManager.Infrastructure.Ipc.ServiceConnectionState.Connected)
            {
                ShowError("Служба недоступна, проверить пароль не удалось.");
                return;
            }

            // Служба доступна, но вход не принят: подсказываем, если пароль администратора ещё не задан.
            var settings = await _connection.TryInvokeAsync((client, token) => client.GetSettingsAsync(token));
            ShowError(settings is not null && AdminPassword.IsInitialPassword(settings.Administration)
                ? "Пароль администратора программы ещё не задан. Запустите окно от имени администратора Windows и задайте пароль: «Настройки» → «Администратор»."
                : "Имя или пароль не подошли. После нескольких ошибок подряд служба отвечает всё дольше.");
        }
        finally
        {
            LoginButton.IsEnabled = true;
            LoginButton.Content = "Войти";
        }
    }

    private void ShowError(string text)
    {
        ErrorText.Text = text;
        ErrorText.Visibility = Visibility.Visible;
    }
}
