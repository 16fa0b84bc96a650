using System.Windows;
using System.Windows.Controls;

namespace BackupManager.UI.Views;

/// <summary>
/// Список заданий резервного копирования. Данные берёт модель представления.
/// </summary>
public partial class JobsView : UserControl
{
    public JobsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Кнопка <c>…</c> открывает своё контекстное меню под собой.
    /// </summary>
    private void OnMoreClick(object sender, RoutedEventArgs e)
    {
        if (MoreButton.ContextMenu is { } menu)
        {
            // Setting the target and placement before IsOpen makes the menu appear under the
            // button rather than at the mouse pointer.
            menu.PlacementTarget = MoreButton;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }
}
