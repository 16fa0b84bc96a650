using System.Windows.Controls;

namespace BackupManager.UI.Views;

/// <summary>
/// Вкладка с журналом восстановления. Данные журнала берёт
/// <see cref="BackupManager.UI.ViewModels.RestoreHistoryViewModel"/>.
/// </summary>
public partial class RestoreHistoryView : UserControl
{
    public RestoreHistoryView()
    {
        // No code-behind logic; bindings supply the data.
        InitializeComponent();
    }
}
