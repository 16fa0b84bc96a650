using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace BackupManager.UI.Services;

/// <summary>Тёмный заголовок окон Windows 10/11 (атрибут DWM «тёмный режим»).</summary>
public static class DarkTitleBar
{
    private const int ImmersiveDarkMode = 20;

    /// <summary>Тёмный заголовок у каждого окна программы, в том числе открытого позже.</summary>
    public static void EnableForAllWindows()
        => EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => Apply((Window)sender)));

    public static void Attach(Window window)
    {
        if (new WindowInteropHelper(window).Handle != IntPtr.Zero) Apply(window);
        else window.SourceInitialized += (_, _) => Apply(window);
    }

    private static void Apply(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        var enabled = 1;
        // На старых Windows атрибута нет — заголовок остаётся обычным.
        if (handle != IntPtr.Zero) _ = DwmSetWindowAttribute(handle, ImmersiveDarkMode, ref enabled, sizeof(int));
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
}
