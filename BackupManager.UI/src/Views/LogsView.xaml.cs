using System.Windows.Controls;

namespace BackupManager.UI.Views;

/// <summary>
/// Журнал операций. Данные берёт модель представления.
/// </summary>
public partial class LogsView : UserControl
{
    /// <summary>
    /// No code-behind logic; everything comes from bindings.
    /// </summary>
    public LogsView()
    {
        InitializeComponent();
    }
}
