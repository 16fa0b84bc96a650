using System.Windows;
using BackupManager.UI.Services;

namespace BackupManager.UI.Views;

/// <summary>
/// Экран «доступ окну заблокирован»: показывает причину блокировки и анимированную сцену.
/// </summary>
public partial class ClientBlockedWindow : Window
{
    public ClientBlockedWindow(string reason)
    {
        InitializeComponent();
        DarkTitleBar.Attach(this);
        ReasonText.Text = reason;
        Loaded += OnLoaded;
    }

    protected override void OnClosed(System.EventArgs e)
    {
        // Stop is passed the same window the scene was started on, which is needed to halt a
        // controllable storyboard; null when animation was not allowed.
        _scene?.Stop(this);
        base.OnClosed(e);
    }

    private System.Windows.Media.Animation.Storyboard? _scene;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // При запрете анимаций окно остаётся статичным. Сцена описана в ресурсах разметки.
        if (!Motion.Current.Allowed) return;
        _scene = (System.Windows.Media.Animation.Storyboard)FindResource("Scene");
        // The second argument makes the storyboard controllable, which the later Stop(this) in
        // OnClosed relies on.
        _scene.Begin(this, true);
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
