using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BackupManager.UI.Services;

/// <summary>
/// Колесо мыши над вложенным списком, который дальше прокручивать некуда, прокручивает
/// страницу вокруг него, а не пропадает.
/// </summary>
public static class WheelPassThrough
{
    public static void Register()
        => EventManager.RegisterClassHandler(typeof(ScrollViewer), UIElement.PreviewMouseWheelEvent,
            new MouseWheelEventHandler(OnPreviewMouseWheel));

    private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Решает только самый внутренний список под указателем: внешние получают событие раньше.
        if (e.Handled || sender is not ScrollViewer viewer || InnermostViewer(e.OriginalSource as DependencyObject) != viewer) return;
        var atEdge = e.Delta > 0 ? viewer.VerticalOffset <= 0 : viewer.VerticalOffset >= viewer.ScrollableHeight;
        if (!atEdge || VisualTreeHelper.GetParent(viewer) is not UIElement parent) return;
        e.Handled = true;
        parent.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = UIElement.MouseWheelEvent,
            Source = viewer,
        });
    }

    private static ScrollViewer? InnermostViewer(DependencyObject? element)
    {
        while (element is not null and not ScrollViewer)
            element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
        return element as ScrollViewer;
    }
}
