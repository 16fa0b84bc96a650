/*
 * Code-behind for the backup journal screen; it only loads the screen's markup.
 */
using System.Windows;
using System.Windows.Controls;
using BackupManager.UI.ViewModels;

namespace BackupManager.UI.Views;

/// <summary>Экран журнала резервного копирования.</summary>
public partial class BackupHistoryView : System.Windows.Controls.UserControl
{
    public BackupHistoryView()
    {
        InitializeComponent();
    }
}
