/*
 * Keeps a list of the service's recent restore operations in step with the service and turns the
 * selected one into a text summary for display and copying. RefreshAsync merges the fetched
 * records into the bound collection by restore id and then reselects the same restore. Each
 * selection change rebuilds Details through BuildDetails. Both selection commands are enabled only
 * while a restore is selected.
 */
using System.Collections.ObjectModel;
using BackupManager.Application.Formatting;
using BackupManager.Core.Model;
using BackupManager.UI.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BackupManager.UI.ViewModels;

/// <summary>
/// Вкладка «История восстановлений»: список восстановлений и подробности выбранного. Восстановление резервные
/// копии не меняет, так что вкладка только читает историю.
/// </summary>
public sealed partial class RestoreHistoryViewModel : ObservableObject, IRefreshable
{
    private readonly ServiceConnection _connection;
    private readonly IDialogService _dialogs;

    /// <summary>
    /// Changing it rebuilds Details and re-evaluates the two selection commands.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenDestinationCommand))]
    [NotifyCanExecuteChangedFor(nameof(CopyDetailsCommand))]
    private RestoreRecord? _selectedRestore;

    [ObservableProperty]
    private string _details = string.Empty;

    public RestoreHistoryViewModel(ServiceConnection connection, IDialogService dialogs)
    {
        _connection = connection;
        _dialogs = dialogs;
    }

    public ObservableCollection<RestoreRecord> Restores { get; } = [];

    private bool HasSelectedRestore => SelectedRestore is not null;

    [RelayCommand(CanExecute = nameof(HasSelectedRestore))]
    private void OpenDestination()
    {
        // CanExecute gates only the bound control; this guard covers a direct Execute call made
        // while nothing is selected.
        if (SelectedRestore is null)
        {
            return;
        }

        if (!_dialogs.OpenFolder(SelectedRestore.DestinationPath))
        {
            _dialogs.ShowWarning(
                $"Каталога «{SelectedRestore.DestinationPath}» больше нет: его переименовали, удалили или он находится на отключённом диске.",
                "MilaNor");
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelectedRestore))]
    private void CopyDetails()
    {
        if (!string.IsNullOrEmpty(Details))
        {
            _dialogs.CopyToClipboard(Details);
        }
    }

    [RelayCommand]
    private Task RefreshNowAsync() => RefreshAsync();

    public async Task RefreshAsync()
    {
        // Asks for at most 200 records; a null reply leaves the current list and selection
        // untouched.
        var restores = await _connection.TryInvokeAsync(
            (client, token) => client.GetRestoreHistoryAsync(200, token));
        if (restores is null)
        {
            return;
        }

        // The id is captured before syncing because the sync may replace or drop the selected
        // object; if the id is no longer in the list, the previous object stays selected.
        var selectedId = SelectedRestore?.RestoreId;
        ListSync.Apply(Restores, restores, (left, right) => left.RestoreId == right.RestoreId);
        // When the refreshed record differs from the old one, assigning it rebuilds Details, so
        // the counters of a restore that has since progressed are shown.
        SelectedRestore = Restores.FirstOrDefault(r => r.RestoreId == selectedId) ?? SelectedRestore;
    }

    partial void OnSelectedRestoreChanged(RestoreRecord? value) => Details = BuildDetails(value);

    private static string BuildDetails(RestoreRecord? restore)
    {
        if (restore is null)
        {
            return string.Empty;
        }

        var lines = new List<string>
        {
            $"Архив: {restore.ArchiveFileName}",
            $"Каталог: {restore.DestinationPath}",
            $"Начало: {restore.StartedAtUtc.ToLocalTime():dd.MM.yyyy HH:mm:ss}",
        };
        // The completion line appears only once the restore has an end time; both times are
        // converted from UTC to local time.
        if (restore.CompletedAtUtc is { } finished)
        {
            lines.Add($"Завершение: {finished.ToLocalTime():dd.MM.yyyy HH:mm:ss}");
        }

        lines.Add(string.Empty);
        lines.Add($"Восстановлено: {restore.FilesRestored}");
        lines.Add($"Пропущено (файл уже существует): {restore.FilesSkipped}");
        lines.Add($"Перезаписано: {restore.FilesOverwritten}");
        lines.Add($"С ошибкой: {restore.FilesFailed}");
        lines.Add($"Объём: {DisplayFormat.FormatSize(restore.BytesRestored)}");

        if (restore.ErrorMessage is not null)
        {
            lines.Add(string.Empty);
            lines.Add($"Причина ошибки: {restore.ErrorMessage}");
        }

        if (restore.Warnings.Count > 0)
        {
            lines.Add(string.Empty);
            lines.Add($"Предупреждения ({restore.Warnings.Count}):");
            // The header shows the full count but at most 50 warnings are listed, so 120 warnings
            // give "(120)" followed by 50 bullet lines.
            lines.AddRange(restore.Warnings.Take(50).Select(w => $"  • {w}"));
        }

        return string.Join(Environment.NewLine, lines);
    }
}
