using System.Windows.Controls;

namespace BackupManager.UI.Views;

/// <summary>
/// Отчёты о выполнении резервного копирования. Данные — у
/// <see cref="BackupManager.UI.ViewModels.ReportsViewModel"/>.
/// </summary>
public partial class ReportsView : UserControl
{
    public ReportsView()
    {
        // No code-behind logic; bindings supply the data.
        InitializeComponent();
    }
}
