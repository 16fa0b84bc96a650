/*
 * Backs the backup-jobs section. It keeps Jobs in step with the job summaries returned by the
 * service, and it runs commands on the selected job or on a job passed in as a command parameter.
 * Every service call goes through TryInvokeAsync, and a null or false result means the call did
 * not get through. Creating, editing, copying, toggling, deleting, exporting and importing first
 * await EnsureAdminAsync and stop when it returns false; running, storage testing and log viewing
 * skip that check. Saves from the editor, toggles, deletions and imports are followed by
 * RefreshAsync, which re-finds the selection by JobId.
 */
using System.Collections.ObjectModel;
using System.IO;
using BackupManager.Core.Ipc;
using BackupManager.Core.Model;
using BackupManager.Infrastructure.Ipc;
using BackupManager.UI.Services;
using BackupManager.UI.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using StreamJsonRpc;

namespace BackupManager.UI.ViewModels;

/// <summary>Раздел «Резервные копии»: список заданий и действия с ними.</summary>
public sealed partial class JobsViewModel(
    ServiceConnection connection,
    IDialogService dialogs,
    ActiveOperationsViewModel activeOperations) : ObservableObject, IRefreshable
{
    private readonly ServiceConnection _connection = connection;
    private readonly IDialogService _dialogs = dialogs;

    /// <summary>
    /// The instance is never replaced, because the property has only a getter; RefreshAsync merges
    /// new data into it through ListSync.Apply so the bound list keeps its identity.
    /// </summary>
    public ObservableCollection<JobSummary> Jobs { get; } = [];

    /// <summary>Общий журнал запущенных операций — та же панель видна в мониторинге.</summary>
    public ActiveOperationsViewModel ActiveOperations { get; } = activeOperations;

    /// <summary>
    /// Each command listed here uses HasSelectedJob as its CanExecute, so changing the selection
    /// re-evaluates all of them. Create, Export, Import, ShowJobReport and ToggleJobEnabled are not
    /// tied to the selection and are not listed.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditCommand), nameof(CopyCommand), nameof(RunCommand),
        nameof(ToggleEnabledCommand), nameof(DeleteCommand), nameof(TestStorageCommand),
        nameof(ShowLogCommand))]
    public partial JobSummary? SelectedJob { get; set; }

    /// <summary>
    /// Set only around the run and storage-test calls, and reset in their finally blocks so it
    /// clears on early returns and exceptions too.
    /// </summary>
    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    public bool HasSelectedJob => SelectedJob is not null;

    /// <summary>
    /// When the fetch yields null, both the list and the selection are left as they were. Otherwise
    /// the jobs are sorted by name using the current culture's comparison and merged into Jobs,
    /// with JobId deciding which items are the same job.
    /// </summary>
    public async Task RefreshAsync()
    {
        var jobs = await _connection.TryInvokeAsync(static (client, ct) => client.GetJobsAsync(ct));
        if (jobs is null)
        {
            return;
        }

        // Выбранное задание сохраняется, чтобы автообновление не сбрасывало выделение на полуслове.
        var selectedId = SelectedJob?.JobId;
        ListSync.Apply(
            Jobs,
            jobs.OrderBy(static j => j.Name, StringComparer.CurrentCulture).ToList(),
            static (left, right) => left.JobId == right.JobId);
        // When the previously selected job is gone from the refreshed list, nothing stays selected,
        // so the commands for the selected job are disabled.
        SelectedJob = Jobs.FirstOrDefault(j => j.JobId == selectedId);
    }

    /// <summary>
    /// Builds an unsaved job with a fresh id, no sources and a daily schedule at 03:00. Its storage
    /// target has an empty host and user, port 21 and the remote root /backups; nothing reaches the
    /// service unless the editor saves it.
    /// </summary>
    [RelayCommand]
    private async Task CreateAsync()
    {
        if (!await _connection.EnsureAdminAsync())
        {
            return;
        }

        // The password secret id gets its own Guid in N format (32 hex digits, no hyphens), so
        // every new job refers to a distinct secret id.
        var job = new BackupJob
        {
            Id = Guid.NewGuid(),
            Name = "Новое задание",
            Sources = [],
            Storage = new StorageTarget
            {
                Host = string.Empty,
                Port = 21,
                Username = string.Empty,
                PasswordSecretId = $"ftp.password.{Guid.NewGuid():N}",
                RemoteRootPath = "/backups",
            },
            Schedule = new ScheduleDefinition { Kind = ScheduleKind.Daily, TimeOfDay = TimeSpan.FromHours(3) },
        };

        await EditJobAsync(job, isNew: true);
    }

    /// <summary>
    /// The job is loaded again from the service rather than built from the summary, because the
    /// editor needs the full BackupJob.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelectedJob))]
    private async Task EditAsync()
    {
        if (!await _connection.EnsureAdminAsync())
        {
            return;
        }

        if (SelectedJob is null)
        {
            return;
        }

        // A failed call is told apart from a missing job: only a call that went through can say
        // the job is gone.
        BackupJob? job = null;
        if (!await _connection.TryInvokeAsync(async (client, ct) => { job = await client.GetJobAsync(SelectedJob.JobId, ct); }))
        {
            _dialogs.ShowWarning("Служба недоступна, открыть задание не удалось.", "MilaNor");
            return;
        }

        if (job is null)
        {
            // GetJobAsync возвращает null, когда задание уже удалено в другом окне (за время,
            // пока список не успел обновиться). Молчаливый возврат смотрелся как «кнопка сломана».
            _dialogs.ShowWarning(
                "Задание не найдено. Возможно, оно было удалено.",
                "MilaNor");
            return;
        }

        await EditJobAsync(job, isNew: false);
    }

    /// <summary>
    /// Копия выбранного задания, подготовленная службой.
    /// Отдельной записи в службе нет — копия появится только после «Сохранить» в редакторе.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelectedJob))]
    private async Task CopyAsync()
    {
        if (!await _connection.EnsureAdminAsync())
        {
            return;
        }

        if (SelectedJob is null)
        {
            return;
        }

        // The selection is captured before the await, so the id sent to the service and the name
        // shown in the editor come from the same job even if the selection changes during the
        // call.
        var source = SelectedJob;
        var duplicate = await _connection.TryInvokeAsync(
            (client, ct) => client.PrepareJobCopyAsync(source.JobId, ct));
        if (duplicate is null)
        {
            // In the RequiresElevation state no warning is shown; any other null result is
            // reported as the service being unavailable.
            if (_connection.State != Infrastructure.Ipc.ServiceConnectionState.RequiresElevation)
            {
                _dialogs.ShowWarning("Служба недоступна, копию задания подготовить не удалось.", "Копия задания");
            }

            return;
        }

        // The prepared copy is opened as a new job and labelled with the source job's name.
        await EditJobAsync(duplicate, isNew: true, copiedFrom: source.Name);
    }

    /// <summary>
    /// Opens the editor as a modal window owned by the main window. CloseRequested sets
    /// DialogResult to the editor's saved flag and closes the window, so ShowDialog returns true
    /// only when the editor reported a save, and only then is the list refreshed.
    /// </summary>
    private async Task EditJobAsync(BackupJob job, bool isNew, string? copiedFrom = null)
    {
        var editor = new JobEditorViewModel(_connection, _dialogs, job, isNew, copiedFrom);
        var window = new JobEditorWindow { DataContext = editor, Owner = System.Windows.Application.Current.MainWindow };
        editor.CloseRequested += (_, saved) =>
        {
            window.DialogResult = saved;
            window.Close();
        };

        if (window.ShowDialog() == true)
        {
            await RefreshAsync();
        }
    }

    /// <summary>
    /// Opens the log window for the selected job; ShowJobReportAsync does the same for a job passed
    /// in as the parameter.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelectedJob))]
    private async Task ShowLogAsync()
    {
        if (SelectedJob is null)
        {
            return;
        }

        await JobLogWindow.ShowForJobAsync(_connection, _dialogs, SelectedJob.JobId, SelectedJob.Name);
    }

    [RelayCommand]
    private async Task ShowJobReportAsync(JobSummary? job)
    {
        // A null parameter, for example from an unbound row, does nothing.
        if (job is null)
        {
            return;
        }

        await JobLogWindow.ShowForJobAsync(_connection, _dialogs, job.JobId, job.Name);
    }

    /// <summary>
    /// Unlike the editing commands, running needs no admin check.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelectedJob))]
    private async Task RunAsync()
    {
        if (SelectedJob is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // A null result means the call did not get through, which is different from the
            // service refusing to start the job.
            var result = await _connection.TryInvokeAsync(
                (client, ct) => client.RunJobAsync(SelectedJob.JobId, ct));
            if (result is null)
            {
                _dialogs.ShowWarning("Служба недоступна, запустить задание не удалось.", "MilaNor");
                return;
            }

            // Refusals are checked in a fixed order: client blocked, then license required, then a
            // generic warning. Each one shows the service's Refusal text when it is present and a
            // fixed fallback otherwise.
            if (!result.Started)
            {
                // Центр отчётов запретил копии — причина уже готова к показу.
                if (result.ClientBlocked)
                {
                    _dialogs.ShowClientBlocked(result.Refusal ?? "Копии запрещены центром отчётов.");
                    return;
                }

                // Нет действующей лицензии — служба отказала в запуске, её причину показываем прямо.
                if (result.LicenseRequired)
                {
                    _dialogs.ShowLicenseRequired(
                        result.Refusal ?? "Копии не делаются: нет действующей лицензии.");
                    return;
                }

                _dialogs.ShowWarning(result.Refusal ?? "Задание не запущено.", "MilaNor");
                return;
            }

            // Задание запущено — здесь остаётся обновить список.
            await RefreshAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Works on the job given as the parameter, not on the selection. It reloads the full job and
    /// saves a copy with Enabled inverted; the with-expression leaves the fetched record itself
    /// unchanged.
    /// </summary>
    [RelayCommand]
    private async Task ToggleJobEnabledAsync(JobSummary? summary)
    {
        if (!await _connection.EnsureAdminAsync())
        {
            return;
        }

        if (summary is null)
        {
            return;
        }

        // Сводка устарела: задание могли удалить в другом окне ещё до клика — и тихий return
        // выглядел как сломанный переключатель. Честно сообщаем и освежаем список.
        BackupJob? job = null;
        if (!await _connection.TryInvokeAsync(async (client, ct) => { job = await client.GetJobAsync(summary.JobId, ct); }))
        {
            _dialogs.ShowWarning("Служба недоступна, изменить задание не удалось.", "MilaNor");
            return;
        }

        if (job is null)
        {
            _dialogs.ShowWarning("Задание не найдено. Возможно, оно было удалено.", "MilaNor");
            await RefreshAsync();
            return;
        }

        // The refresh that follows shows whichever Enabled value the service now holds.
        await _connection.TryInvokeAsync(
            (client, ct) => client.SaveJobAsync(job with { Enabled = !job.Enabled }, ct));
        await RefreshAsync();
    }

    /// <summary>
    /// Same inversion as ToggleJobEnabledAsync, but for the selected job. When the fetch returns
    /// null it stops without a message and without a refresh.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelectedJob))]
    private async Task ToggleEnabledAsync()
    {
        if (!await _connection.EnsureAdminAsync())
        {
            return;
        }

        if (SelectedJob is null)
        {
            return;
        }

        var job = await _connection.TryInvokeAsync(
            (client, ct) => client.GetJobAsync(SelectedJob.JobId, ct));
        if (job is null)
        {
            return;
        }

        await _connection.TryInvokeAsync(
            (client, ct) => client.SaveJobAsync(job with { Enabled = !job.Enabled }, ct));
        await RefreshAsync();
    }

    /// <summary>
    /// Only the job definition is removed; the confirmation text tells the user that the remote
    /// backups stay.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelectedJob))]
    private async Task DeleteAsync()
    {
        if (!await _connection.EnsureAdminAsync())
        {
            return;
        }

        if (SelectedJob is null)
        {
            return;
        }

        var confirmed = _dialogs.Confirm(
            $"Удалить задание «{SelectedJob.Name}»?\n\n" +
            "Резервные копии на удалённом хранилище при этом НЕ удаляются — их можно будет " +
            "восстановить в разделе «Восстановление».",
            "Удаление задания");
        if (!confirmed)
        {
            return;
        }

        await _connection.TryInvokeAsync(
            (client, ct) => client.DeleteJobAsync(SelectedJob.JobId, ct));
        // Clearing the selection first means the refresh starts with no selected id, so nothing is
        // selected afterwards, even if the job is still listed.
        SelectedJob = null;
        await RefreshAsync();
    }

    /// <summary>
    /// Выгружает задания в файл: весь список целиком или только выбранное —
    /// «Да» — все, «Нет» — выбранное.
    /// </summary>
    [RelayCommand]
    private async Task ExportAsync()
    {
        if (!await _connection.EnsureAdminAsync())
        {
            return;
        }

        // An empty list stops here, before any question or file dialog is shown.
        if (Jobs.Count == 0)
        {
            _dialogs.ShowWarning("Выгружать нечего: заданий нет.", "MilaNor");
            return;
        }

        var selected = SelectedJob;
        // With no selection the question is skipped and everything is exported. Otherwise Yes
        // sends all ids and No sends only the selected one; for example, with five jobs and one
        // selected, No gives a list with a single id.
        var exportAll = selected == null || _dialogs.Confirm(
            $"Выгрузить все задания ({Jobs.Count})?\n\n" +
            $"«Нет» — выгрузить только выбранное задание «{selected?.Name}».",
            "Экспорт заданий");
        var ids = exportAll
            ? Jobs.Select(static j => j.JobId).ToList()
            : [selected!.JobId];

        var includePasswords = _dialogs.Confirm(
            "Включить в файл пароли хранилища?\n\n" +
            "Файл обычный текстовый: если он попадёт к постороннему, пароли окажутся у него. " +
            "Без паролей задания перенесутся, а пароль нужно будет ввести заново.",
            "Пароли в файле");

        // The file name uses local time, for example dralarex-jobs-2024-03-05.json.
        var path = _dialogs.PickFileToSave(
            "Куда сохранить задания",
            "Файл заданий (*.json)|*.json|Все файлы (*.*)|*.*",
            $"dralarex-jobs-{DateTime.Now:yyyy-MM-dd}.json");
        if (path is null)
        {
            return;
        }

        // The service produces the file text; the file is written only after that text arrives, so
        // a failed call leaves no empty file behind.
        var content = await _connection.TryInvokeAsync(
            (client, ct) => client.ExportJobsAsync(ids, includePasswords, ct));
        if (content is null)
        {
            _dialogs.ShowWarning("Служба недоступна, выгрузить задания не удалось.", "MilaNor");
            return;
        }

        // Only I/O and access errors are shown as a message here; any other exception propagates
        // to the caller.
        try
        {
            await File.WriteAllTextAsync(path, content);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _dialogs.ShowError($"Не удалось записать файл «{path}»: {ex.Message}", "Экспорт заданий");
            return;
        }

        // The count shown is the number of ids sent to the service, and the password reminder is
        // added only when passwords were requested.
        _dialogs.ShowInformation(
            $"Выгружено заданий: {ids.Count}.\nФайл: {path}" +
            (includePasswords ? "\n\nВ файле есть пароли — храните его как пароль." : string.Empty),
            "Экспорт заданий");
    }

    /// <summary>
    /// Загружает задания из файла: сначала план — какие будут созданы, какие заменят задания
    /// с тем же именем, — и только после подтверждения реальная запись.
    /// </summary>
    [RelayCommand]
    private async Task ImportAsync()
    {
        if (!await _connection.EnsureAdminAsync())
        {
            return;
        }

        var path = _dialogs.PickFileToOpen(
            "Файл с заданиями",
            "Файл заданий (*.json)|*.json|Все файлы (*.*)|*.*");
        if (path is null)
        {
            return;
        }

        string content;
        try
        {
            content = await File.ReadAllTextAsync(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _dialogs.ShowError($"Не удалось прочитать файл «{path}»: {ex.Message}", "Импорт заданий");
            return;
        }

        // The preview returns one plan item per job in the file. Each item says whether it
        // replaces an existing job of the same name and whether it carries a password; nothing is
        // written at this step.
        IReadOnlyList<JobImportPlanItem>? plan;
        try
        {
            // RemoteInvocationException is how StreamJsonRpc surfaces an exception thrown inside
            // the service method, so a malformed file shows up here as a readable error.
            plan = await _connection.TryInvokeAsync(
                (client, ct) => client.PreviewJobImportAsync(content, ct));
        }
        catch (RemoteInvocationException ex)
        {
            // Файл — посторонний ввод: понятный разбор важнее «необработанной ошибки службы».
            _dialogs.ShowError(ex.Message, "Импорт заданий");
            return;
        }

        if (plan is null)
        {
            _dialogs.ShowWarning("Служба недоступна, импорт не выполнен.", "MilaNor");
            return;
        }

        // Each job gets a line in the confirmation: new, or replacing a named job. withPassword
        // counts the items that carry a password; when it is zero, the reminder to enter passwords
        // after import is shown instead.
        var lines = plan.Select(static item => item.ReplacesExistingName is null
            ? $"• {item.Job.Name} — новое задание"
            : $"• {item.Job.Name} — заменит «{item.ReplacesExistingName}»");
        var withPassword = plan.Count(static p => p.HasPassword);
        var confirmText =
            $"Будет загружено заданий: {plan.Count}\n\n" +
            string.Join("\n", lines) +
            (withPassword > 0
                ? $"\n\nПаролей в файле: {withPassword} — они будут сохранены."
                : "\n\nПаролей в файле нет: после импорта укажите их в настройках заданий.") +
            "\n\nПродолжить?";
        if (!_dialogs.Confirm(confirmText, "Импорт заданий"))
        {
            return;
        }

        int? imported;
        try
        {
            // The text already read is sent again, without rereading the file. The int result is
            // widened to int?, so a null from TryInvokeAsync still means failure while zero
            // imported jobs stays a valid count.
            imported = await _connection.TryInvokeAsync<int?>(
                async (client, ct) => await client.ImportJobsAsync(content, ct));
        }
        catch (RemoteInvocationException ex)
        {
            _dialogs.ShowError(ex.Message, "Импорт заданий");
            return;
        }

        if (imported is null)
        {
            _dialogs.ShowWarning("Служба недоступна, импорт не выполнен.", "MilaNor");
            return;
        }

        // The list is refreshed before the message, so the imported jobs are already visible when
        // the user reads the count.
        await RefreshAsync();
        _dialogs.ShowInformation($"Загружено заданий: {imported}.", "Импорт заданий");
    }

    [RelayCommand(CanExecute = nameof(HasSelectedJob))]
    private async Task TestStorageAsync()
    {
        if (SelectedJob is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // The storage test runs on the service against the job's saved settings, identified by
            // JobId.
            var result = await _connection.TryInvokeAsync(
                (client, ct) => client.TestStorageAsync(SelectedJob.JobId, ct));
            if (result is null)
            {
                _dialogs.ShowWarning("Служба недоступна.", "MilaNor");
                return;
            }

            // When there are steps, they follow the summary after a blank line, one per line; with
            // no steps only the summary is shown.
            var details = result.Steps.Count > 0
                ? "\n\n" + string.Join("\n", result.Steps)
                : string.Empty;
            // Success chooses between the information and error dialogs; both show the same
            // summary and details text.
            if (result.Success)
            {
                _dialogs.ShowInformation(result.Summary + details, "Проверка соединения");
            }
            else
            {
                _dialogs.ShowError(result.Summary + details, "Проверка соединения");
            }
        }
        finally
        {
            IsBusy = false;
        }
    }
}
