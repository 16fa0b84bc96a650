/*
 * Links the settings view's password boxes to SettingsViewModel by hand. Each PasswordChanged
 * handler copies the box's text into the matching model property, or into ReportStorage.Password.
 * In the other direction, the view listens to PropertyChanged on the model and on its
 * ReportStorage, and clears a box only when the model's value becomes empty. Non-empty model
 * values are never written back into a box. The subscriptions follow DataContextChanged, so they
 * move from the old model to the new one.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using BackupManager.UI.ViewModels;

namespace BackupManager.UI.Views;

/// <summary>
/// Настройки. Обычные поля работают через привязку данных, а к <see cref="PasswordBox"/>
/// привязаться нельзя, поэтому поля паролей связаны с моделью вручную.
/// </summary>
public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        // The handlers are attached per model in OnDataContextChanged, because DataContext can be
        // set or replaced after construction.
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// Null when DataContext is unset or of another type. The PasswordChanged handlers then do
    /// nothing.
    /// </summary>
    private SettingsViewModel? ViewModel => DataContext as SettingsViewModel;

    private void OnDataContextChanged(object sender,
        DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribing from the old model stops it from clearing boxes in this view after it has
        // been replaced.
        if (e.OldValue is SettingsViewModel oldModel)
        {
            oldModel.PropertyChanged -= OnViewModelPropertyChanged;
            oldModel.ReportStorage.PropertyChanged -= OnReportStoragePropertyChanged;
        }

        if (e.NewValue is SettingsViewModel newModel)
        {
            newModel.PropertyChanged += OnViewModelPropertyChanged;
            newModel.ReportStorage.PropertyChanged += OnReportStoragePropertyChanged;
        }
    }

    /// <summary>
    /// Модель очистила пароль — очищаются и соответствующие поля ввода.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender,
        PropertyChangedEventArgs e)
    {
        // The sender is checked instead of reading DataContext, so the lengths below come from the
        // model that raised the event.
        if (sender is not SettingsViewModel model)
        {
            return;
        }

        switch (e.PropertyName)
        {
            // The when clauses let only an empty value through, so a non-empty password set by the
            // model leaves the box as the user typed it. An empty AdminPassword clears two boxes:
            // the admin password box and the current admin password box.
            case nameof(SettingsViewModel.AdminPassword)
                when model.AdminPassword.Length == 0:
                AdminPasswordBox.Clear();
                CurrentAdminPasswordBox.Clear();
                break;
            case nameof(SettingsViewModel.NewAdminPassword)
                when model.NewAdminPassword.Length == 0:
                NewAdminPasswordBox.Clear();
                break;
            case nameof(SettingsViewModel.NewAdminPasswordRepeat)
                when model.NewAdminPasswordRepeat.Length == 0:
                RepeatAdminPasswordBox.Clear();
                break;
        }
    }

    private void OnReportStoragePropertyChanged(object? sender,
        PropertyChangedEventArgs e)
    {
        // Only an empty Password clears the report storage box. Other properties and non-empty
        // values are ignored.
        if (sender is ReportStorageViewModel storage &&
            e.PropertyName == nameof(ReportStorageViewModel.Password) &&
            storage.Password.Length == 0)
        {
            ReportStoragePasswordBox.Clear();
        }
    }

    /// <summary>
    /// Copies the typed text into the report storage model. Nothing happens when no
    /// SettingsViewModel is attached.
    /// </summary>
    private void OnReportStoragePasswordChanged(object sender, RoutedEventArgs e)
    {
        if (ViewModel is { } model && sender is PasswordBox box)
        {
            model.ReportStorage.Password = box.Password;
        }
    }

    private void OnAdminPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (ViewModel is { } model && sender is PasswordBox box)
        {
            model.AdminPassword = box.Password;
        }
    }

    private void OnNewAdminPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (ViewModel is { } model && sender is PasswordBox box)
        {
            model.NewAdminPassword = box.Password;
        }
    }

    private void OnRepeatAdminPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (ViewModel is { } model && sender is PasswordBox box)
        {
            model.NewAdminPasswordRepeat = box.Password;
        }
    }

    /// <summary>
    /// The two reset fields only flow from box to model. The model-to-view handlers above never
    /// clear these boxes.
    /// </summary>
    private void OnResetPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (ViewModel is { } model && sender is PasswordBox box)
        {
            model.ResetPassword = box.Password;
        }
    }

    private void OnResetRepeatChanged(object sender, RoutedEventArgs e)
    {
        if (ViewModel is { } model && sender is PasswordBox box)
        {
            model.ResetPasswordRepeat = box.Password;
        }
    }
}
