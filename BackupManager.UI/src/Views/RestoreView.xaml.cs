using System.Windows;
using System.Windows.Controls;
using BackupManager.UI.ViewModels;

namespace BackupManager.UI.Views;

/// <summary>
/// Вкладка восстановления из резервной копии. Пароль архива передаётся в модель
/// представления из поля ввода.
/// </summary>
public partial class RestoreView : UserControl
{
    public RestoreView()
    {
        InitializeComponent();
    }

    private void OnArchivePasswordChanged(object sender, RoutedEventArgs e)
    {
        // PasswordBox не поддерживает привязку, поэтому пароль передаётся в модель вручную.
        if (DataContext is RestoreViewModel viewModel)
        {
            // If the DataContext is not a RestoreViewModel yet, the typed password is not passed
            // on and must be typed again.
            viewModel.ArchivePassword = ArchivePasswordBox.Password;
        }
    }
}
