using System.Windows;
using BackupManager.UI.Services;

namespace BackupManager.UI.Views;

/// <summary>
/// Модальное окно «доступно обновление».
/// </summary>
public partial class UpdatePromptWindow : Window
{
    private UpdatePromptWindow(string body)
    {
        InitializeComponent();
        DarkTitleBar.Attach(this);
        BodyText.Text = body;
        // Focus starts on "Later", so pressing Enter does not install by accident.
        Loaded += (_, _) => LaterButton.Focus();
    }

    /// <summary>
    /// Что выбрал клиент. Выставляется кнопками перед закрытием окна.
    /// </summary>
    public UpdatePromptChoice Choice { get; private set; }

    private void OnLaterClick(object sender, RoutedEventArgs e)
    {
        Choice = UpdatePromptChoice.Later;
        Close();
    }

    private void OnInstallClick(object sender, RoutedEventArgs e)
    {
        Choice = UpdatePromptChoice.Install;
        Close();
    }

    /// <summary>
    /// Показывает окно модально поверх владельца и возвращает выбор клиента.
    /// </summary>
    public static UpdatePromptChoice Ask(Window owner, string body)
    {
        // Owner keeps the dialog above the main window and centred on it.
        UpdatePromptWindow prompt = new UpdatePromptWindow(body) { Owner = owner };
        prompt.ShowDialog();
        // Closing by the title bar leaves Choice at its default, Later, because enum members start
        // at zero.
        return prompt.Choice;
    }
}

/// <summary>
/// Решение клиента в модальном окне обновления.
/// </summary>
public enum UpdatePromptChoice
{
    /// <summary>
    /// Later must remain the first member because it is the default choice.
    /// </summary>
    Later,
    Install
}
