using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BackupManager.UI.Services;
using BackupManager.UI.ViewModels;

namespace BackupManager.UI.Views;

/// <summary>
/// Выбор папки на удалённом хранилище.
/// </summary>
public partial class RemoteFolderPickerWindow : Window
{
    public RemoteFolderPickerWindow()
    {
        InitializeComponent();
        DarkTitleBar.Attach(this);
    }

    private RemoteFolderPickerViewModel? ViewModel =>
        DataContext as RemoteFolderPickerViewModel;

    /// <summary>
    /// Двойной щелчок по строке открывает папку, как Enter; двойной щелчок вне строк
    /// (например, по заголовку колонки) пропускается.
    /// </summary>
    private void OnRowDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double clicks on headers or empty space are ignored so they do not open the selected
        // folder.
        if (RowUnder(e.OriginalSource as DependencyObject) is null)
        {
            return;
        }

        // CanExecute is checked so the command's own rules, such as a file row, decide whether
        // opening is allowed.
        if (ViewModel is { OpenSelectedCommand: { } open } && open.CanExecute(null))
        {
            open.Execute(null);
        }
    }

    private void OnGridKeyDown(object sender, KeyEventArgs e)
    {
        if (ViewModel is not { } viewModel)
        {
            return;
        }

        // Enter в таблице открывает папку, как принято в проводнике.
        if (e.Key == Key.Enter && viewModel.OpenSelectedCommand.CanExecute(null))
        {
            viewModel.OpenSelectedCommand.Execute(null);
            e.Handled = true;
            return;
        }

        // Backspace goes up one level, as in Explorer; handled so the grid does not process it
        // further.
        if (e.Key == Key.Back && viewModel.GoUpCommand.CanExecute(null))
        {
            viewModel.GoUpCommand.Execute(null);
            e.Handled = true;
            return;
        }

        // F5 — обновить список.
        if (e.Key == Key.F5)
        {
            // F5 is executed without a CanExecute check.
            viewModel.RefreshCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Enter в строке адреса переходит по адресу, как кнопка «Перейти».
    /// </summary>
    private void OnAddressKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && ViewModel is { } viewModel)
        {
            // Handled so Enter does not also trigger the window's default button.
            viewModel.NavigateCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Правый щелчок по строке сначала выделяет её и переводит на неё фокус: контекстное
    /// меню действует на выделенную строку. Щелчок вне строк снимает выделение.
    /// </summary>
    private void OnRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (RowUnder(e.OriginalSource as DependencyObject) is { } row)
        {
            // Selecting before the context menu opens makes menu commands act on the clicked row,
            // not the previous selection.
            row.IsSelected = true;
            row.Focus();
        }
        else if (ViewModel is not null)
        {
            // Clearing the selection makes menu commands see no entry when the click was outside
            // the rows.
            ViewModel.SelectedEntry = null;
        }
    }

    /// <summary>
    /// Строка таблицы, которой принадлежит элемент под указателем: поиск идёт вверх по
    /// визуальному дереву.
    /// </summary>
    private static DataGridRow? RowUnder(DependencyObject? source)
    {
        while (source is not null)
        {
            if (source is DataGridRow row)
            {
                return row;
            }

            // Climbs from the hit element, such as a text block in a cell, until a row or the tree
            // root is reached; null means outside any row.
            source = VisualTreeHelper.GetParent(source);
        }

        return null;
    }
}
