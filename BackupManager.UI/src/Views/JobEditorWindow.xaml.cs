using System.ComponentModel;
using System.Windows;
using BackupManager.UI.Services;
using BackupManager.UI.ViewModels;

namespace BackupManager.UI.Views;

/// <summary>
/// Окно редактирования задания резервного копирования.
/// </summary>
public partial class JobEditorWindow : Window
{
    /// <summary>
    /// Held so the PropertyChanged handler can be detached when the DataContext changes; null
    /// whenever the DataContext is not a JobEditorViewModel.
    /// </summary>
    private JobEditorViewModel? _viewModel;

    public JobEditorWindow()
    {
        InitializeComponent();
        DarkTitleBar.Attach(this);
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// Подхватывает модель заранее: иначе замена модели позже, когда подписки уже нет,
    /// оставляла бы поле пароля от прежнего хранилища.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_viewModel is not null)
        {
            // Unsubscribe from the previous model first, otherwise it would keep pushing storage
            // passwords into this window.
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        _viewModel = DataContext as JobEditorViewModel;
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        // A storage may already be selected in the new model: its password goes into the box now.
        PasswordBox.Password = _viewModel?.SelectedStorage?.Password ?? string.Empty;
    }

    /// <summary>
    /// Свой пароль у выбранного хранилища: вписывать его заново при каждой смене хранилища
    /// незачем.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(JobEditorViewModel.SelectedStorage))
        {
            // PasswordBox cannot be bound, so the selected storage's password is copied in by
            // hand; no storage or a null password leaves the box empty.
            PasswordBox.Password = _viewModel?.SelectedStorage?.Password ?? string.Empty;
        }
    }

    private void OnDatabasePasswordChanged(object sender, RoutedEventArgs e)
    {
        // Each password handler runs only once a JobEditorViewModel is attached; text typed before
        // that is not stored.
        if (_viewModel is { } viewModel && sender is System.Windows.Controls.PasswordBox box)
        {
            viewModel.Database.Password = box.Password;
        }
    }

    private void OnOneCPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_viewModel is { } viewModel && sender is System.Windows.Controls.PasswordBox box)
        {
            viewModel.OneC.Password = box.Password;
        }
    }

    private void OnArchivePasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_viewModel is { } viewModel && sender is System.Windows.Controls.PasswordBox box)
        {
            viewModel.ArchivePassword = box.Password;
        }
    }

    private void OnArchivePasswordRepeatChanged(object sender, RoutedEventArgs e)
    {
        if (_viewModel is { } viewModel && sender is System.Windows.Controls.PasswordBox box)
        {
            viewModel.ArchivePasswordRepeat = box.Password;
        }
    }

    /// <summary>
    /// Writes back to whichever storage is selected; with no selection the typed text is dropped.
    /// </summary>
    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_viewModel?.SelectedStorage is { } storage && sender is System.Windows.Controls.PasswordBox box)
        {
            storage.Password = box.Password;
        }
    }
}
