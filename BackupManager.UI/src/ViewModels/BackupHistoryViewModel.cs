/*
 * Keeps a read-only list of past backup runs fetched from the service and shows a text report for
 * the selected run. RefreshAsync pulls the history and merges it into Runs, then selects the
 * earlier run again by RunId. Each change of SelectedRun rebuilds Details, and CopyDetails puts
 * that text on the clipboard.
 */
using System.Collections.ObjectModel;
using BackupManager.Core.Model;
using BackupManager.UI.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BackupManager.UI.ViewModels;

/// <summary>
/// История выполнений заданий. На этом экране измениться ничего не может,
/// только просмотр журнала.
/// </summary>
public sealed partial class BackupHistoryViewModel : ObservableObject, IRefreshable
{
    private readonly ServiceConnection _connection;
    private readonly IDialogService _dialogs;

    public BackupHistoryViewModel(ServiceConnection connection, IDialogService dialogs)
    {
        _connection = connection;
        _dialogs = dialogs;
    }

    public ObservableCollection<BackupRunRecord> Runs { get; } = [];

    /// <summary>
    /// The copy command is told to re-check HasSelectedRun whenever the selection changes, so its
    /// button enables and disables with it.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CopyDetailsCommand))]
    private BackupRunRecord _selectedRun;

    [ObservableProperty]
    private string _details = string.Empty;

    private bool HasSelectedRun => SelectedRun is not null;

    partial void OnSelectedRunChanged(BackupRunRecord value)
    {
        Details = RunReport.Build(value);
    }

    [RelayCommand(CanExecute = nameof(HasSelectedRun))]
    private void CopyDetails()
    {
        if (!string.IsNullOrEmpty(Details))
        {
            _dialogs.CopyToClipboard(Details);
        }
    }

    [RelayCommand]
    private Task RefreshNowAsync()
    {
        return RefreshAsync();
    }

    public async Task RefreshAsync()
    {
        var runs = await _connection.TryInvokeAsync(
            static (client, token) => client.GetBackupHistoryAsync(null, 200, token));
        if (runs is null)
        {
            return;
        }

        // The id is taken before the merge so the same run can be found again in the updated list.
        var selectedId = SelectedRun?.RunId;
        ListSync.Apply(Runs, runs, static (left, right) => left.RunId == right.RunId);

        // If no run with that id is found, the old object stays selected and Details is not reset.
        SelectedRun = Runs.FirstOrDefault(r => r.RunId == selectedId) ?? SelectedRun;
    }
}
