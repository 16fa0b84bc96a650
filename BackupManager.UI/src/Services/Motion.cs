/*
 * Holds one process-wide, observable flag for whether animations run, set from the Windows
 * client-area animation setting by Initialize and updated whenever that setting changes.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BackupManager.UI.Services;

/// <summary>Разрешены ли анимации: следует настройке Windows «Показывать анимацию».</summary>
public sealed partial class Motion : ObservableObject
{
    public static Motion Current { get; } = new();

    /// <summary>
    /// Stays true until Initialize reads the system setting.
    /// </summary>
    [ObservableProperty] private bool _allowed = true;

    public void Initialize()
    {
        Allowed = SystemParameters.ClientAreaAnimation;
        SystemParameters.StaticPropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SystemParameters.ClientAreaAnimation))
                Allowed = SystemParameters.ClientAreaAnimation;
        };
    }
}
