using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BackupManager.UI.Services;
using WpfButton = System.Windows.Controls.Button;

namespace BackupManager.UI.Views;

/// <summary>
/// Свой аналог <see cref="MessageBox"/>: короткие сообщения выводятся в стиле программы
/// и с кнопками подтверждения.
/// </summary>
public partial class MessageWindow : Window
{
    private MessageWindow(string message, string title, MessageWindowKind kind, bool confirm)
    {
        InitializeComponent();
        DarkTitleBar.Attach(this);

        Title = title;
        HeaderText.Text = title;
        MessageText.Text = message;

        var (glyph, brushKey) = kind switch
        {
            MessageWindowKind.Warning => ("!", "WarningBrush"),
            MessageWindowKind.Error => ("×", "ErrorBrush"),
            MessageWindowKind.Question => ("?", "AccentTextBrush"),
            _ => ("i", "AccentTextBrush"),
        };
        // FindResource throws if the theme lacks the key, so each key above must exist in the
        // resources.
        var brush = (Brush)FindResource(brushKey);

        IconGlyph.Text = glyph;
        IconGlyph.Foreground = brush;
        // The icon background reuses the theme colour at 16% opacity; this cast requires the brush
        // resource to be a SolidColorBrush.
        IconBox.Background = new SolidColorBrush(((SolidColorBrush)brush).Color) { Opacity = 0.16 };

        if (confirm)
        {
            AddButton("Да", isDefault: false, isCancel: false, result: true, primary: true);
            // Случайный Enter должен отменять: опасное действие по умолчанию выбирать нельзя.
            var no = AddButton("Нет", isDefault: true, isCancel: true, result: false, primary: false);
            // IsDefault alone does not move focus; focusing "No" keeps a keypress on "Yes" from
            // happening by accident.
            Loaded += (_, _) => no.Focus();
        }
        else
        {
            AddButton("Закрыть", isDefault: true, isCancel: false, result: true, primary: true);
        }
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Escape закрывает окно с ответом «нет».
        if (e.Key == Key.Escape)
        {
            // Escape is handled in the preview stage so even the informational dialog closes with
            // false, before any control can take the key.
            DialogResult = false;
            e.Handled = true;
            return;
        }

        base.OnPreviewKeyDown(e);
    }

    private WpfButton AddButton(string text, bool isDefault, bool isCancel, bool result, bool primary)
    {
        // Главная кнопка окна — в общей акцентной заливке.
        var button = new WpfButton
        {
            Content = text,
            IsDefault = isDefault,
            IsCancel = isCancel,
            MinWidth = 110,
            Margin = new Thickness(8, 0, 0, 0),
        };
        if (primary)
        {
            button.Style = (Style)FindResource("PrimaryButton");
        }

        // Кнопка отмены закрывает окно сама (IsCancel).
        if (!isCancel)
        {
            // Setting DialogResult already closes a modal window; Close keeps the button working
            // if the window is shown non-modally.
            button.Click += (_, _) =>
            {
                DialogResult = result;
                Close();
            };
        }

        Buttons.Children.Add(button);
        return button;
    }

    /// <summary>
    /// Заменяет <c>MessageBox.Show</c> для коротких сообщений. Владелец окна выбирается
    /// через <see cref="OwnerWindow"/>.
    /// </summary>
    public static bool Show(string message, string title, MessageWindowKind kind, bool confirm = false)
    {
        var window = new MessageWindow(message, title, kind, confirm)
        {
            Owner = OwnerWindow(),
        };
        // Closing with the window's X button leaves DialogResult null, which counts as false.
        return window.ShowDialog() == true;
    }

    /// <summary>
    /// Активное загруженное окно приложения, иначе главное окно, если оно загружено.
    /// </summary>
    internal static Window? OwnerWindow()
    {
        var app = System.Windows.Application.Current;
        if (app is null)
        {
            return null;
        }

        // The first active, loaded window wins, so a dialog opened from another dialog is owned by
        // that dialog rather than the main window.
        foreach (Window candidate in app.Windows)
        {
            if (candidate.IsActive && candidate.IsLoaded)
            {
                return candidate;
            }
        }

        // An unloaded owner cannot be assigned, so null is returned and the message shows without
        // an owner.
        return app.MainWindow is { IsLoaded: true } main ? main : null;
    }
}
