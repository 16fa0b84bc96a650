/*
 * Shows the run history of one backup job fetched from the service, a report for the selected run
 * and, on request, that run's log. RefreshAsync loads the list and restores the selection. Each
 * selection change rebuilds the report and clears the log, which ShowLogAsync then reloads for
 * that run. CopyReport puts the report and any loaded log on the clipboard.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using BackupManager.Core.Model;
using BackupManager.Infrastructure.Ipc;
using BackupManager.UI.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BackupManager.UI.ViewModels;

/// <summary>Журнал запусков одного задания и их отчёты.</summary>
public sealed partial class JobLogViewModel : ObservableObject
{
    private readonly ServiceConnection _connection;
    private readonly IDialogService _dialogs;
    private readonly System.Guid _jobId;

    public JobLogViewModel(ServiceConnection connection, IDialogService dialogs, System.Guid jobId, string jobName)
    {
        _connection = connection;
        _dialogs = dialogs;
        _jobId = jobId;
        Title = $"Отчёт по заданию «{jobName}»";
    }

    public string Title { get; }

    public ObservableCollection<JobRunRow> Runs { get; } = new();

    /// <summary>
    /// Both commands are enabled only while a run is selected, so they must re-query their state
    /// whenever the selection changes.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ShowLogCommand))]
    [NotifyCanExecuteChangedFor(nameof(CopyReportCommand))]
    private JobRunRow? _selectedRun;

    [ObservableProperty]
    private string _report = "Выберите запуск в списке.";

    [ObservableProperty]
    private string _logText = string.Empty;

    [ObservableProperty]
    private int _selectedTabIndex;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _statusText = string.Empty;

    private bool HasSelectedRun => SelectedRun is not null;

    partial void OnSelectedRunChanged(JobRunRow? value)
    {
        // The log belonged to the previously selected run, so it is dropped and has to be loaded
        // again with ShowLogAsync.
        Report = value is null ? "Выберите запуск в списке." : RunReport.Build(value.Record);
        LogText = string.Empty;
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        IsBusy = true;
        try
        {
            // Asks for at most 500 history records. A null result is treated as the service being
            // unavailable and leaves the current list untouched.
            var runs = await _connection.TryInvokeAsync(
                (client, token) => client.GetBackupHistoryAsync(_jobId, 500, token),
                default).ConfigureAwait(true);

            if (runs is null)
            {
                StatusText = "Служба недоступна, список запусков не получен.";
                return;
            }

            // Remembered before clearing so the same run can be selected again among the freshly
            // created rows.
            var selectedId = SelectedRun?.Record.RunId;
            Runs.Clear();
            foreach (var record in runs)
            {
                Runs.Add(new JobRunRow(record));
            }

            // Falls back to the first row when the earlier run is gone or nothing was selected,
            // and to null when the list is empty. A non-empty list always yields a new row object,
            // so the report is rebuilt and the log cleared.
            SelectedRun = Runs.FirstOrDefault(r => r.Record.RunId == selectedId) ?? Runs.FirstOrDefault();
            StatusText = Runs.Count == 0 ? "Запусков пока не было." : $"Запусков в истории: {Runs.Count}.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelectedRun))]
    private async Task ShowLogAsync()
    {
        if (SelectedRun is null)
        {
            return;
        }

        // Captured so the check after the await can tell whether the selection changed while the
        // log was loading.
        var run = SelectedRun;
        IsBusy = true;
        LogText = "Чтение журнала…";
        SelectedTabIndex = 1;
        try
        {
            // Reads at most 2000 log lines; null again means the service could not be reached.
            var lines = await _connection.TryInvokeAsync(
                (client, token) => client.GetRunLogAsync(run.Record.RunId, 2000, token),
                default).ConfigureAwait(true);

            // Another run chosen meanwhile has cleared the log; this one's lines no longer belong.
            if (!ReferenceEquals(run, SelectedRun))
            {
                return;
            }

            LogText = lines is null ? "Служба недоступна, журнал прочитать не удалось." : string.Join(System.Environment.NewLine, lines);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelectedRun))]
    private void CopyReport()
    {
        // The log section is appended only when the log text is non-empty, so right after a
        // selection change only the report is copied.
        var text = string.IsNullOrEmpty(LogText)
            ? Report
            : Report + System.Environment.NewLine + System.Environment.NewLine + "Журнал:" + System.Environment.NewLine + LogText;
        _dialogs.CopyToClipboard(text);
        StatusText = "Отчёт скопирован в буфер обмена.";
    }
}
