/*
 * Builds the main screen's summary from the service's job list and lets the user start a job or
 * open its log. RefreshAsync fetches the jobs and merges them, sorted by name, into Jobs. It then
 * works out the counters, the latest success and the nearest next run, and sets the status text
 * last because that text is chosen from the counters. RunJobAsync asks the service to start a job
 * and, when the job starts, calls RefreshAsync to update the table.
 */
using System.Collections.ObjectModel;
using BackupManager.Core.Ipc;
using BackupManager.Core.Model;
using BackupManager.UI.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BackupManager.UI.ViewModels;

/// <summary>
/// Главный экран: сводка по состоянию всех заданий и запуск отчёта о
/// последнем выполнении.
/// </summary>
public sealed partial class DashboardViewModel : ObservableObject, IRefreshable
{
    private readonly ServiceConnection _connection;
    private readonly IDialogService _dialogs;

    public DashboardViewModel(ServiceConnection connection, IDialogService dialogs,
        ActiveOperationsViewModel activeOperations)
    {
        _connection = connection;
        _dialogs = dialogs;
        ActiveOperations = activeOperations;
    }

    public ActiveOperationsViewModel ActiveOperations { get; }

    public ObservableCollection<JobSummary> Jobs { get; } = [];

    /// <summary>
    /// Shown until the first RefreshAsync sets a real status.
    /// </summary>
    [ObservableProperty]
    private string _overallStatus = "Загрузка…";

    [ObservableProperty]
    private bool _hasProblems;

    [ObservableProperty]
    private int _jobsTotal;

    [ObservableProperty]
    private int _jobsRunning;

    [ObservableProperty]
    private int _jobsWithProblems;

    [ObservableProperty]
    private DateTimeOffset? _lastSuccessUtc;

    [ObservableProperty]
    private DateTimeOffset? _nextRunUtc;

    public async Task RefreshAsync()
    {
        var jobs = await _connection.TryInvokeAsync(static (client, token) => client.GetJobsAsync(token));
        // A null result means the service could not be reached, so the job list and counters keep
        // their previous values.
        if (jobs is null)
        {
            OverallStatus = "Нет связи со службой";
            return;
        }

        // Jobs are ordered by name in the current culture and matched to existing rows by JobId.
        ListSync.Apply(Jobs,
            jobs.OrderBy(static j => j.Name, StringComparer.CurrentCulture).ToList(),
            static (left, right) => left.JobId == right.JobId);

        JobsTotal = jobs.Count;
        JobsRunning = jobs.Count(static j => j.IsRunning);
        // «Предупреждение» счётчиком проблем не считаю: на главном экране такие
        // задания видны в таблице, но не тревожат статус сводки.
        JobsWithProblems = jobs.Count(static j => j.Health is JobHealthState.Problem
            or JobHealthState.Overdue);
        // LINQ Max and Min over nullable values skip nulls and return null when every job lacks a
        // date or the list is empty. For next runs at 10:00, none and 09:00, NextRunUtc becomes
        // 09:00.
        LastSuccessUtc = jobs.Select(static j => j.LastSuccessUtc).Max();

        NextRunUtc = jobs.Select(static j => j.NextRunUtc).Min();

        HasProblems = JobsWithProblems > 0;
        // The first matching case wins: no jobs, then problems, then running jobs. With 5 jobs, 2
        // of them with problems and 1 running, the text reports 2 of 5 and does not mention the
        // running one.
        OverallStatus = JobsTotal == 0
            ? "Заданий пока нет — создайте первое в разделе «Задания»"
            : HasProblems
                ? $"Требуют внимания: {JobsWithProblems} из {JobsTotal}"
                : JobsRunning > 0
                    ? $"Выполняется резервное копирование ({JobsRunning})"
                    : "Все задания в порядке";
    }

    [RelayCommand]
    private async Task ShowJobReportAsync(JobSummary job)
    {
        if (job is null)
        {
            return;
        }

        await Views.JobLogWindow.ShowForJobAsync(_connection, _dialogs, job.JobId, job.Name);
    }

    [RelayCommand]
    private async Task RunJobAsync(JobSummary job)
    {
        if (job is null)
        {
            return;
        }

        var result = await _connection.TryInvokeAsync(
            (client, token) => client.RunJobAsync(job.JobId, token));

        // Null here means the call to the service failed, not that the service refused to start
        // the job.
        if (result is null)
        {
            _dialogs.ShowWarning("Служба недоступна, запустить задание не удалось.", "MilaNor");

            return;
        }

        // Refusals are told apart by their flags: a blocked client first, then the license, then a
        // general warning. Each message uses the service's Refusal text when it is present.
        if (!result.Started)
        {
            // Запрет от центра — это не «задание занято» и не ошибка: запуск
            // остановил центр, и решение о возобновлении тоже принадлежит ему.
            if (result.ClientBlocked)
            {
                _dialogs.ShowClientBlocked(
                    result.Refusal ?? "Копии запрещены центром отчётов.");
                return;
            }

            // Запрет лицензии — такое же отдельное сообщение: решать тут нечего,
            // нужна другая, действующая лицензия.
            if (result.LicenseRequired)
            {
                _dialogs.ShowLicenseRequired(
                    result.Refusal ?? "Копии не делаются: нет действующей лицензии.");
                return;
            }

            _dialogs.ShowWarning(result.Refusal ?? "Задание не запущено.", "MilaNor");

            return;
        }

        // Прогресс живёт в «Активных операциях»; здесь обновляется только таблица.
        await RefreshAsync();
    }
}
