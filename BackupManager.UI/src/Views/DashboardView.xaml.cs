/*
 * Code-behind for the dashboard screen; it only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;
using BackupManager.UI.ViewModels;

namespace BackupManager.UI.Views;

public partial class DashboardView : System.Windows.Controls.UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }
}
