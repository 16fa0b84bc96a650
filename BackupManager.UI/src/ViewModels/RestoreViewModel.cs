/*
 * Drives the restore screen. It loads the job list from the service, splits the jobs into database
 * and file kinds, lists backups from one storage of the chosen job, and sends verify or restore
 * requests. RefreshAsync reads the jobs and, once only, the service's restore defaults;
 * RebuildJobOptions then fills Jobs and StorageChoices for the current kind. Changing the kind,
 * job or storage drops the loaded backups and rereads them, except while _rebuildingJobs is set
 * during a programmatic rebuild. Both restore paths build a RestoreCommand and pass it to
 * StartRestoreAsync, which checks database targets, asks for confirmation and admin rights, and
 * then starts the restore. IsBusy gates the commands throughout.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using BackupManager.Core.Ipc;
using BackupManager.UI.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using StreamJsonRpc;

namespace BackupManager.UI.ViewModels;

/// <summary>Выбор резервной копии, её проверка и запуск восстановления.</summary>
public sealed partial class RestoreViewModel(ServiceConnection connection, IDialogService dialogs) : ObservableObject, IRefreshable
{
    private readonly ServiceConnection _connection = connection;
    private readonly IDialogService _dialogs = dialogs;

    // ReSharper disable once ConvertToCollectionExpression
    private IReadOnlyList<JobFilterOption> _allJobs = Array.Empty<JobFilterOption>();

    /// <summary>Выбран вид файловых копий (обратный к копиям баз данных).</summary>
    public bool IsFilesKind
    {
        // IsFilesKind has no field of its own and mirrors IsDatabasesKind. Its change notification
        // comes from the NotifyPropertyChangedFor attribute on that field.
        get => !IsDatabasesKind;
        set => IsDatabasesKind = !value;
    }

    // Выбор вида копий показывается, только когда есть задания обоих видов.
    public bool ShowKindChoice => _allJobs.Any(IsDatabaseJob) && _allJobs.Any(j => !IsDatabaseJob(j));

    /// <summary>
    /// A job counts as a database job exactly when the service reported a DatabaseServer for it;
    /// every other job is treated as a file job.
    /// </summary>
    private static bool IsDatabaseJob(JobFilterOption job) => job.DatabaseServer != null;

    /// <summary>Задание подходит под выбранный вид: базовые копии — только базовым заданиям и наоборот.</summary>
    private bool OfKind(JobFilterOption job) => IsDatabaseJob(job) == IsDatabasesKind;

    /// <summary>
    /// These map the three-way ExistingFiles choice onto the two booleans of RestoreCommand. Skip
    /// leaves both of them false.
    /// </summary>
    private bool Overwrite => ExistingFiles == ExistingFiles.Replace;
    private bool KeepBoth => ExistingFiles == ExistingFiles.KeepBoth;

    /// <summary>Новая отдельная база — вариант по умолчанию.</summary>
    public bool IsNewDatabase => DatabaseMode == DatabaseRestoreMode.NewBase;

    /// <summary>Восстановление в другую существующую базу на сервере.</summary>
    public bool IsOtherDatabase => DatabaseMode == DatabaseRestoreMode.OtherBase;

    /// <summary>
    /// FilesOnly only restores the .bak/.dump files. Every other mode restores into a database, and
    /// Replace and OtherBase also overwrite an existing one.
    /// </summary>
    private bool RestoreDatabases => DatabaseMode != DatabaseRestoreMode.FilesOnly;
    private bool ReplaceExistingDatabases => DatabaseMode is DatabaseRestoreMode.Replace or DatabaseRestoreMode.OtherBase;

    /// <summary>Имя выбранной цели базы: имя новой базы или выбранная база на сервере; при замене не задаётся.</summary>
    private string? DatabaseTargetName => DatabaseMode switch
    {
        DatabaseRestoreMode.NewBase => NewDatabaseName,
        DatabaseRestoreMode.OtherBase => OtherDatabase,
        _ => null
    };

    /// <summary>Загружает список пользовательских баз с сервера задания выбранной копии.</summary>
    [RelayCommand]
    private async Task LoadServerDatabasesAsync()
    {
        // The selected backup's job takes priority. With no backup selected the filter job is
        // used, and with neither, or with "All jobs" (null id), nothing is loaded.
        if ((SelectedBackup?.JobId ?? FilterJob?.JobId) is not { } jobId)
        {
            return;
        }
        // Listing server databases requires administrator rights; if they are not obtained, the
        // current list is left as it is.
        if (!await _connection.EnsureAdminAsync())
        {
            return;
        }
        // The server comes from the job fetched from the service, not from the cached
        // JobFilterOption. A job without a database block ends the load here.
        var job = await _connection.TryInvokeAsync((c, token) => c.GetJobAsync(jobId, token));
        if (job?.Database is not { } server)
        {
            return;
        }
        try
        {
            // A null reply is treated as an empty list. If the remote call throws, the old list
            // survives, because Clear runs only after a reply arrives.
            var databases = await _connection.TryInvokeAsync((c, token) => c.ListDatabasesAsync(server, token)) ?? [];
            ServerDatabases.Clear();
            // System databases are dropped, and names are sorted case-insensitively in the current
            // culture.
            foreach (var name in databases.Where(b => !b.IsSystem).Select(b => b.Name).Order(StringComparer.CurrentCultureIgnoreCase))
            {
                ServerDatabases.Add(name);
            }
        }
        catch (RemoteInvocationException error)
        {
            // Only RemoteInvocationException is caught; its message is shown in a dialog.
            _dialogs.ShowError(error.Message, "Базы сервера");
        }
    }

    /// <summary>Пароль архива только если он заполнен; пустая строка означает «без шифрования».</summary>
    private string? TypedArchivePassword => string.IsNullOrEmpty(ArchivePassword) ? null : ArchivePassword;

    /// <summary>Что делать с файлами, уже лежащими в каталоге восстановления.</summary>
    public IReadOnlyList<ExistingFilesOption> ExistingFilesChoices { get; } =
    [
        new(ExistingFiles.Skip, "Пропустить эти файлы"),
        new(ExistingFiles.Replace, "Заменить файлы в папке"),
        new(ExistingFiles.KeepBoth, "Сохранить оба файла")
    ];

    /// <summary>Как восстанавливать копию базы данных.</summary>
    public IReadOnlyList<DatabaseModeOption> DatabaseModes { get; } =
    [
        new(DatabaseRestoreMode.FilesOnly, "Только файлы .bak/.dump"),
        new(DatabaseRestoreMode.Replace, "Поверх существующей базы"),
        new(DatabaseRestoreMode.NewBase, "Новой базой"),
        new(DatabaseRestoreMode.OtherBase, "В другую базу…")
    ];

    /// <summary>Панель параметров базы видна для копий баз данных.</summary>
    public bool ShowDatabasePanel => IsDatabasesKind;

    /// <summary>Каталог восстановления нужен, когда речь хотя бы об одном пофайловом восстановлении.</summary>
    public bool ShowFolderOptions =>
        !IsDatabasesKind ||
        DatabaseMode == DatabaseRestoreMode.FilesOnly ||
        SelectedBackup is not null && !IsDatabaseCopy;

    /// <summary>Рабочий каталог для архивов при восстановлении базы.</summary>
    private string DatabaseWorkFolder =>
        !string.IsNullOrWhiteSpace(DestinationPath)
            ? DestinationPath
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "MilaNor", "restore");

    /// <summary>
    /// Verify and Restore are enabled only with a backup selected and no operation running; changes
    /// to both SelectedBackup and IsBusy raise CanExecuteChanged for these commands.
    /// </summary>
    public bool CanUseSelectedBackup => SelectedBackup is not null && !IsBusy;
    private bool CanRefreshBackups => !IsBusy;

    /// <summary>
    /// Setting this also runs OnSelectedBackupChanged, which raises the dependent database
    /// properties and resets the database target.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RestoreCommand)), NotifyCanExecuteChangedFor(nameof(VerifyBackupCommand))]
    private RemoteBackupSummary? _selectedBackup;

    [ObservableProperty]
    private JobFilterOption? _filterJob;

    /// <summary>Выбран вид копий баз данных.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsFilesKind)), NotifyPropertyChangedFor(nameof(ShowDatabasePanel)), NotifyPropertyChangedFor(nameof(ShowFolderOptions))]
    private bool _isDatabasesKind;

    // Вид копий уже выбран: программа больше не переключает его сама.
    private bool _kindChosen;

    [ObservableProperty]
    private StorageOption? _selectedStorage;
    /// <summary>
    /// Holds the storage index the current Backups list was read from, so verification and restore
    /// address the storage the listed paths came from rather than whatever SelectedStorage shows
    /// now.
    /// </summary>
    private int _loadedStorageIndex;

    /// <summary>Сервер баз данных задания выбранной копии; null, если у задания нет базового блока.</summary>
    public string? SelectedDatabaseServer
    {
        get
        {
            // The job is looked up in Jobs, which holds only jobs of the current kind, so a backup
            // whose job is not listed yields null.
            if (SelectedBackup?.JobId is not { } id)
            {
                return null;
            }
            return Jobs.FirstOrDefault(j => j.JobId == id)?.DatabaseServer;
        }
    }

    /// <summary>Для файловых копий настройки базы показывать не за что.</summary>
    public bool ShowDatabaseOptions => SelectedDatabaseServer is not null;

    /// <summary>Выбранная копия содержит базу данных.</summary>
    public bool IsDatabaseCopy => ShowDatabaseOptions && !string.IsNullOrEmpty(SelectedBackup?.ItemName);

    /// <summary>
    /// Проверка архива и даты файлов — по умолчаниям восстановления из настроек службы.
    /// </summary>
    private bool VerifyArchive { get; set; } = true;
    /// <summary>
    /// Both start true and are overwritten once from the service settings in RefreshAsync; the user
    /// cannot change them on this screen.
    /// </summary>
    private bool PreserveTimestamps { get; set; } = true;

    /// <summary>Умолчания восстановления из настроек службы уже прочитаны.</summary>
    private bool _defaultsRead;

    /// <summary>
    /// Holds the enum default until RefreshAsync applies the service default, which maps to Replace
    /// or Skip and never to KeepBoth.
    /// </summary>
    [ObservableProperty]
    private ExistingFiles _existingFiles;

    /// <summary>
    /// NewBase is the initial mode. A change runs OnDatabaseModeChanged, which loads server
    /// databases when OtherBase is chosen.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsNewDatabase)), NotifyPropertyChangedFor(nameof(IsOtherDatabase)), NotifyPropertyChangedFor(nameof(ShowFolderOptions))]
    private DatabaseRestoreMode _databaseMode = DatabaseRestoreMode.NewBase;

    [ObservableProperty]
    private string _newDatabaseName = string.Empty;

    public ObservableCollection<string> ServerDatabases { get; } = [];

    /// <summary>
    /// Set around every service call that lists, verifies or restores; while it is true, all three
    /// commands are disabled.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RestoreCommand)), NotifyCanExecuteChangedFor(nameof(VerifyBackupCommand)), NotifyCanExecuteChangedFor(nameof(RefreshBackupsCommand))]
    private bool _isBusy;

    /// <summary>Во время перестройки списка заданий значение выбора меняется само: это не повод затирать список копий.</summary>
    private bool _rebuildingJobs;

    /// <summary>
    /// The target for OtherBase mode; it is reset to null whenever a different backup is selected.
    /// </summary>
    [ObservableProperty]
    private string? _otherDatabase;

    [ObservableProperty]
    private string _destinationPath = string.Empty;

    [ObservableProperty]
    private string _statusText = "Нажмите «Обновить», чтобы получить список копий с хранилища.";

    /// <summary>Проверка копии — полная.</summary>
    private const bool FullVerification = true;

    public ObservableCollection<RemoteBackupSummary> Backups { get; } = [];
    /// <summary>
    /// Jobs always starts with an "All jobs" entry with a null JobId, and RebuildJobOptions keeps
    /// it first.
    /// </summary>
    public ObservableCollection<JobFilterOption> Jobs { get; } = [new(null, "Все задания")];
    public ObservableCollection<StorageOption> StorageChoices { get; } = [];

    /// <summary>
    /// The storage picker is shown only when the selected job has more than one storage.
    /// </summary>
    public bool ShowStorageChoice => StorageChoices.Count > 1;

    /// <summary>Пароль архива, введённый пользователем.</summary>
    public string ArchivePassword { get; set; } = string.Empty;

    public async Task RefreshAsync()
    {
        // A null reply leaves the whole screen unchanged, including the defaults and the job list.
        var jobs = await _connection.TryInvokeAsync((c, token) => c.GetJobsAsync(token));
        if (jobs is null)
        {
            return;
        }
        // Умолчания из настроек — один раз: дальше выбор остаётся за пользователем.
        if (!_defaultsRead && await _connection.TryInvokeAsync((c, token) => c.GetSettingsAsync(token)) is { } settings)
        {
            // The flag is set only when settings actually arrived, so a failed settings call is
            // retried on the next refresh.
            _defaultsRead = true;
            VerifyArchive = settings.RestoreDefaults.VerifyArchive;
            PreserveTimestamps = settings.RestoreDefaults.PreserveTimestamps;
            ExistingFiles = settings.RestoreDefaults.Overwrite ? ExistingFiles.Replace : ExistingFiles.Skip;
        }
        var options = new List<JobFilterOption>();
        // Jobs are sorted by client and then by job name. A title is "client — name", or just the
        // name when there is no client; e.g. ClientName " Client A " and Name "Daily" give "Client
        // A — Daily".
        options.AddRange(jobs.OrderBy(j => j.ClientName ?? string.Empty, StringComparer.CurrentCulture)
            .ThenBy(j => j.Name, StringComparer.CurrentCulture)
            // ClientName хранит значение как ввёл пользователь, поэтому обрезаются пробелы.
            .Select(j => new JobFilterOption(j.JobId,
                string.IsNullOrWhiteSpace(j.ClientName) ? j.Name : j.ClientName.Trim() + " — " + j.Name, j.Storages)
                { DatabaseServer = j.DatabaseServer }));
        // _allJobs keeps jobs of both kinds; Jobs shows only the subset for the current kind.
        _allJobs = options;
        // ShowKindChoice is computed from _allJobs, so its change has to be raised by hand after
        // the field is replaced.
        OnPropertyChanged(nameof(ShowKindChoice));

        // Пока пользователь не выбирал вид: если все задания базовые — показать копии баз, иначе файловые.
        if (!_kindChosen && options.Count > 0 && options.All(IsDatabaseJob) != IsDatabasesKind)
        {
            // If every job is a database job, the kind switches to databases; a mix, or all file
            // jobs, switches to files. The flag makes the change handler skip its own rebuild and
            // reread, because the rebuild follows below.
            _rebuildingJobs = true;
            IsDatabasesKind = options.All(IsDatabaseJob);
            _rebuildingJobs = false;
            // The change handler has just set _kindChosen to true. Resetting it keeps this
            // automatic switch from counting as the user's choice, so later refreshes can still
            // adjust the kind.
            _kindChosen = false;
        }
        // keepSelected keeps the current job in the filter if it is still in the rebuilt list.
        RebuildJobOptions(keepSelected: true);
    }

    /// <summary>
    /// Перестраивает список заданий под выбранный вид и хранилища выбранного задания;
    /// если выбранное задание сменилось, сбрасывает прочитанный список копий.
    /// </summary>
    private void RebuildJobOptions(bool keepSelected)
    {
        // The wanted list is "All jobs" followed by the jobs of the current kind, in the sorted
        // order of _allJobs.
        List<JobFilterOption> options = [new JobFilterOption(null, "Все задания")];
        options.AddRange(_allJobs.Where(OfKind));
        // When the list is unchanged, nothing is touched, so the selected job, storage and loaded
        // backups stay even if keepSelected is false.
        if (SameOptions(options))
        {
            return;
        }
        // With keepSelected false, selectedId is null, so the filter falls back to "All jobs".
        var selectedId = keepSelected ? FilterJob?.JobId : null;
        // While this flag is set, OnFilterJobChanged and OnSelectedStorageChanged do not drop and
        // reread backups for each intermediate change. The finally block resets the flag even if
        // filling fails.
        _rebuildingJobs = true;
        try
        {
            Jobs.Clear();
            foreach (var job in options)
            {
                Jobs.Add(job);
            }
            // The previous job is selected again if it is still present; otherwise the first
            // entry, "All jobs", is selected.
            FilterJob = Jobs.FirstOrDefault(j => j.JobId == selectedId) ?? Jobs[0];
            // Keeps the previously selected storage position if the new job has that many
            // storages; otherwise the first storage is used.
            FillStorageChoices(SelectedStorage?.Index ?? 0);
        }
        finally
        {
            _rebuildingJobs = false;
        }
        // Backups are dropped only when the effective job actually changed, for example when the
        // kept job is no longer in the list.
        if (FilterJob?.JobId != selectedId)
        {
            DropLoadedBackups();
        }
    }

    /// <summary>Список заданий уже совпадает с нужным.</summary>
    private bool SameOptions(IReadOnlyList<JobFilterOption> wanted) =>
        Jobs.Count == wanted.Count &&
        Jobs.Zip(wanted).All(pair =>
            pair.First.JobId == pair.Second.JobId &&
            string.Equals(pair.First.Title, pair.Second.Title, StringComparison.Ordinal) &&
            (pair.First.Storages ?? Array.Empty<string>()).SequenceEqual(pair.Second.Storages ?? Array.Empty<string>(), StringComparer.Ordinal));

    private void FillStorageChoices(int keepIndex)
    {
        // No job, or a job without storages, gives an empty picker and a null SelectedStorage.
        var storages = FilterJob?.Storages ?? [];
        StorageChoices.Clear();
        for (var index = 0; index < storages.Count; index++)
        {
            // Index is the position passed to the service. Position 0 is labelled as the job's
            // main storage.
            StorageChoices.Add(new StorageOption(index, index == 0 ? storages[index] + " — основное" : storages[index]));
        }
        // ElementAtOrDefault returns null for an index out of range, so keepIndex 2 with two
        // storages falls back to index 0.
        SelectedStorage = StorageChoices.ElementAtOrDefault(keepIndex) ?? StorageChoices.FirstOrDefault();
        OnPropertyChanged(nameof(ShowStorageChoice));
    }

    /// <summary>Перечитывает список копий после смены выбора, если служба не занята.</summary>
    private void RefreshAfterChoice()
    {
        // A reread starts only when nothing is running. The returned task is not awaited, so this
        // method returns at once.
        if (!IsBusy && RefreshBackupsCommand.CanExecute(null))
        {
            RefreshBackupsCommand.ExecuteAsync(null);
        }
    }

    private void DropLoadedBackups()
    {
        // The status changes only when there was something to drop, so an earlier message such as
        // an error stays visible.
        if (Backups.Count > 0)
        {
            Backups.Clear();
            StatusText = "Задание изменилось. Нажмите «Обновить с хранилища», чтобы прочитать список копий.";
        }
    }

    /// <summary>Смена вида копий: перестроить список заданий и перечитать копии.</summary>
    partial void OnIsDatabasesKindChanged(bool value)
    {
        // Every change, including programmatic ones, marks the kind as chosen; RefreshAsync undoes
        // this after its own automatic switch.
        _kindChosen = true;
        if (_rebuildingJobs)
        {
            return;
        }
        // A job of the other kind cannot stay selected, so the filter resets to "All jobs". The
        // backups are cleared unconditionally because they belong to the old kind.
        RebuildJobOptions(keepSelected: false);
        Backups.Clear();
        RefreshAfterChoice();
    }

    partial void OnFilterJobChanged(JobFilterOption? value)
    {
        // Хранилища зависят от выбранного задания.
        if (!_rebuildingJobs)
        {
            // When the user picks a job, the storage resets to the first (main) storage. During a
            // rebuild, RebuildJobOptions fills the storages itself.
            FillStorageChoices(keepIndex: 0);
        }
        if (_rebuildingJobs)
        {
            return;
        }
        DropLoadedBackups();
        RefreshAfterChoice();
    }

    partial void OnSelectedStorageChanged(StorageOption? value)
    {
        // Storage changes made by FillStorageChoices during a rebuild are ignored; any other
        // change drops the list and rereads it.
        if (!_rebuildingJobs)
        {
            DropLoadedBackups();
            RefreshAfterChoice();
        }
    }

    [RelayCommand(CanExecute = nameof(CanRefreshBackups))]
    private async Task RefreshBackupsAsync()
    {
        IsBusy = true;
        StatusText = "Чтение списка копий с хранилища…";
        try
        {
            // Для «Все задания» читается основное хранилище.
            var storageIndex = FilterJob?.JobId is null ? 0 : SelectedStorage?.Index ?? 0;
            var found = await _connection.TryInvokeAsync((c, token) => c.ListRemoteBackupsAsync(FilterJob?.JobId, storageIndex, token));
            // A null reply is reported as service unavailable, and the previously listed backups
            // are kept.
            if (found is null)
            {
                StatusText = "Служба недоступна.";
                return;
            }
            Backups.Clear();
            // Records which storage these entries came from, for use by VerifyBackupAsync and
            // RestoreAsync.
            _loadedStorageIndex = storageIndex;
            // Only backups of the current kind are kept. A backup counts as a database backup only
            // when it has a JobId that matches a loaded database job; backups without a JobId, or
            // whose job is not loaded, go with the file kind.
            foreach (var backup in found.Where(b => IsDatabasesKind == (b.JobId.HasValue && _allJobs.Any(j => j.JobId == b.JobId && IsDatabaseJob(j)))))
            {
                Backups.Add(backup);
            }
            StatusText = Backups.Count == 0
                ? "На хранилище нет резервных копий. Если копия лежит на этом компьютере, нажмите «Восстановить из файла…»."
                : $"Найдено копий: {Backups.Count}";
        }
        catch (RemoteInvocationException error)
        {
            StatusText = "Не удалось получить список копий.";
            _dialogs.ShowError(error.Message, "Хранилище недоступно");
        }
        finally
        {
            // Clears IsBusy on every exit, including the early return and the error path.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RestoreFromFileAsync()
    {
        // The picker offers .zip archives first but also allows any file; a cancelled dialog
        // returns null and ends the command.
        var path = _dialogs.PickFileToOpen("Выберите файл резервной копии",
            "Резервная копия (*.zip)|*.zip|Все файлы|*.*");
        if (path is null)
        {
            return;
        }
        // When the folder options are hidden (database kind, not in FilesOnly mode), the user has
        // no folder field, so the folder picker opens straight away. When they are shown, an empty
        // field is only reported.
        if (string.IsNullOrWhiteSpace(DestinationPath) && !ShowFolderOptions)
        {
            PickDestination();
        }
        if (string.IsNullOrWhiteSpace(DestinationPath))
        {
            _dialogs.ShowWarning("Сначала укажите каталог, в который нужно восстановить файлы.", "MilaNor");
            return;
        }
        // A local archive carries no job, storage or expected hash, and the database options are
        // not set, so this path only extracts files into the folder.
        await StartRestoreAsync(new RestoreCommand
        {
            LocalArchivePath = path,
            DestinationPath = DestinationPath,
            ArchivePassword = TypedArchivePassword,
            VerifyArchive = VerifyArchive,
            Overwrite = Overwrite,
            KeepBoth = KeepBoth,
            PreserveTimestamps = PreserveTimestamps
        }, Path.GetFileName(path));
    }

    [RelayCommand]
    private void PickDestination()
    {
        // The current path is the dialog's starting folder; cancelling leaves DestinationPath
        // unchanged.
        var folder = _dialogs.PickFolder("Выберите каталог для восстановления", DestinationPath);
        if (folder is not null)
        {
            DestinationPath = folder;
        }
    }

    [RelayCommand(CanExecute = nameof(CanUseSelectedBackup))]
    private async Task VerifyBackupAsync()
    {
        if (SelectedBackup is null)
        {
            return;
        }
        // Without a job the service has no connection settings for the storage, so verification is
        // refused before any call is made.
        if (SelectedBackup.JobId is not { } id)
        {
            _dialogs.ShowWarning("Для этой копии неизвестно задание, поэтому неизвестны и параметры подключения к хранилищу.", "MilaNor");
            return;
        }
        IsBusy = true;
        StatusText = $"Проверка копии «{SelectedBackup.FileName}»…";
        try
        {
            // Verifies against the storage the list was read from, using the listed SHA-256 as the
            // expected hash; FullVerification is always true here.
            var result = await _connection.TryInvokeAsync((c, token) => c.VerifyBackupAsync(id, SelectedBackup.RemotePath,
                SelectedBackup.Sha256, FullVerification, _loadedStorageIndex, token));
            if (result is null)
            {
                StatusText = "Служба недоступна.";
                return;
            }
            // Steps are appended after a blank line, one per line; with no steps, only the summary
            // is shown.
            var steps = result.Steps.Count > 0 ? "\n\n" + string.Join("\n", result.Steps) : string.Empty;
            StatusText = result.Summary;
            // The status shows the summary either way; success opens an information dialog and
            // failure an error dialog.
            if (result.Success)
            {
                _dialogs.ShowInformation(result.Summary + steps, "Проверка копии");
            }
            else
            {
                _dialogs.ShowError(result.Summary + steps, "Проверка копии");
            }
        }
        catch (RemoteInvocationException error)
        {
            StatusText = "Проверить копию не удалось.";
            _dialogs.ShowError(error.Message, "Проверка копии");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanUseSelectedBackup))]
    private async Task RestoreAsync()
    {
        if (SelectedBackup is null)
        {
            return;
        }
        // A folder is required only when folder options are shown. Otherwise the command uses
        // DatabaseWorkFolder, which falls back to a folder under common application data when
        // DestinationPath is blank.
        if (ShowFolderOptions && string.IsNullOrWhiteSpace(DestinationPath))
        {
            _dialogs.ShowWarning("Укажите каталог, в который нужно восстановить файлы.", "MilaNor");
            return;
        }
        if (SelectedBackup.JobId is not { } restoreJobId)
        {
            _dialogs.ShowWarning("Для этой копии неизвестно задание, поэтому неизвестны и параметры подключения к хранилищу. Создайте задание с тем же хранилищем и повторите попытку.", "MilaNor");
            return;
        }
        // The database flags apply only to the database kind with a known server. In Replace mode
        // both restore flags are true and the target is null; in NewBase mode only
        // RestoreDatabases is true, and the target is the typed name.
        await StartRestoreAsync(new RestoreCommand
        {
            JobId = restoreJobId,
            RemoteArchivePath = SelectedBackup.RemotePath,
            StorageIndex = _loadedStorageIndex,
            DestinationPath = ShowFolderOptions ? DestinationPath : DatabaseWorkFolder,
            VerifyArchive = VerifyArchive,
            Overwrite = Overwrite,
            KeepBoth = KeepBoth,
            PreserveTimestamps = PreserveTimestamps,
            ExpectedSha256 = SelectedBackup.Sha256,
            ArchivePassword = TypedArchivePassword,
            RestoreDatabases = IsDatabasesKind && ShowDatabaseOptions && RestoreDatabases,
            ReplaceExistingDatabases = IsDatabasesKind && ShowDatabaseOptions && RestoreDatabases && ReplaceExistingDatabases,
            DatabaseTargetName = IsDatabasesKind && ShowDatabaseOptions ? DatabaseTargetName : null
        }, SelectedBackup.FileName);
    }

    private async Task StartRestoreAsync(RestoreCommand command, string archiveName)
    {
        // The existing-files note is added only when files go into a folder; Skip gives the
        // wording that existing files stay untouched.
        var note = ShowFolderOptions
            ? ExistingFiles switch
            {
                ExistingFiles.Replace => "\n\nВНИМАНИЕ: файлы, которые уже есть в папке, будут заменены.",
                ExistingFiles.KeepBoth => "\n\nФайлы, которые уже есть в папке, останутся; восстановленные лягут рядом с пометкой «(восстановлено …)».",
                _ => "\n\nФайлы, которые уже есть в папке, не тронутся."
            }
            : string.Empty;
        // The target checks run before confirmation, so an empty or unknown target never reaches
        // the dialog or the service.
        if (command.RestoreDatabases)
        {
            if (DatabaseMode is DatabaseRestoreMode.NewBase or DatabaseRestoreMode.OtherBase && string.IsNullOrWhiteSpace(command.DatabaseTargetName))
            {
                _dialogs.ShowWarning(
                    DatabaseMode == DatabaseRestoreMode.NewBase ? "Впишите имя новой базы." : "Выберите базу на сервере.",
                    "Восстановление");
                return;
            }
            // An OtherBase target must match a loaded server database, ignoring case; an empty
            // ServerDatabases list rejects every name.
            if (DatabaseMode == DatabaseRestoreMode.OtherBase &&
                !ServerDatabases.Contains(command.DatabaseTargetName!, StringComparer.OrdinalIgnoreCase))
            {
                _dialogs.ShowWarning("Выберите базу из списка: такой базы на сервере нет.", "Восстановление");
                return;
            }
            // The warning depends on the mode. For servers whose name starts with "PostgreSQL",
            // OtherBase uses a wording saying that objects missing from the copy stay in the
            // target database.
            note += DatabaseMode switch
            {
                DatabaseRestoreMode.Replace => $"\n\nВНИМАНИЕ: база на {SelectedDatabaseServer} будет ЗАМЕНЕНА копией, её текущие данные пропадут.",
                DatabaseRestoreMode.OtherBase when SelectedDatabaseServer?.StartsWith("PostgreSQL", StringComparison.Ordinal) ?? false =>
                    $"\n\nВНИМАНИЕ: таблицы и данные из копии заменят одноимённые в базе «{command.DatabaseTargetName}» на {SelectedDatabaseServer}; то, чего в копии нет, останется в базе.",
                DatabaseRestoreMode.OtherBase =>
                    $"\n\nВНИМАНИЕ: база «{command.DatabaseTargetName}» на {SelectedDatabaseServer} будет ЗАМЕНЕНА копией.",
                _ => $"\n\nНа {SelectedDatabaseServer} появится новая база «{command.DatabaseTargetName}»; существующие не меняются."
            };
        }
        // A restore that goes only into a database asks about the server; anything with folder
        // options asks about the destination folder.
        var prompt = command.RestoreDatabases && !ShowFolderOptions
            ? $"Вернуть базу из «{archiveName}» на {SelectedDatabaseServer}?{note}"
            : $"Восстановить «{archiveName}» в каталог:\n{command.DestinationPath}?{note}";
        if (!_dialogs.Confirm(prompt, "Восстановление"))
        {
            return;
        }
        // Admin rights are requested only after confirmation; if they are not obtained, the method
        // stops without changing the status.
        if (!await _connection.EnsureAdminAsync())
        {
            return;
        }
        IsBusy = true;
        StatusText = "Восстановление запущено…";
        try
        {
            // A null reply means the service could not be reached. A reply with Started false may
            // carry a Refusal reason, which is shown as both the status and a warning.
            var started = await _connection.TryInvokeAsync((c, token) => c.StartRestoreAsync(command, token));
            if (started is null)
            {
                StatusText = "Служба недоступна.";
                return;
            }
            if (!started.Started)
            {
                StatusText = started.Refusal ?? "Восстановление не запущено.";
                _dialogs.ShowWarning(StatusText, "MilaNor");
                return;
            }
            StatusText = "Восстановление выполняется. Ход работы виден в разделе «История восстановления».";
            // The explanation differs for a remote archive (LocalArchivePath is null) and a file
            // on this computer.
            var how = command.LocalArchivePath is null
                ? "Архив сначала скачивается во временный каталог и проверяется, и только потом файлы извлекаются в выбранную папку."
                : "Архив читается с этого компьютера, проверяется и извлекается в выбранную папку. Исходный файл копии остаётся на месте.";
            _dialogs.ShowInformation(
                $"Восстановление запущено.\n\n{how}\n\nРезультат появится в разделе «История восстановления».",
                "MilaNor");
        }
        catch (RemoteInvocationException error)
        {
            StatusText = "Восстановление не запущено.";
            _dialogs.ShowError(error.Message, "Восстановление");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Смена копии: обновить зависящие от неё свойства, предложить имя новой базы
    /// и сбросить выбор базы на сервере.
    /// </summary>
    partial void OnSelectedBackupChanged(RemoteBackupSummary? value)
    {
        // These computed properties depend on SelectedBackup but are not listed in its attributes,
        // so they are raised by hand.
        OnPropertyChanged(nameof(SelectedDatabaseServer));
        OnPropertyChanged(nameof(ShowDatabaseOptions));
        OnPropertyChanged(nameof(IsDatabaseCopy));
        OnPropertyChanged(nameof(ShowFolderOptions));
        // The suggested name is the item name, then "_из_копии_", then the creation day and month
        // in local time as dd_MM. A backup without an item name gets an empty suggestion.
        NewDatabaseName = value?.ItemName is { Length: > 0 } itemName
            ? $"{itemName}_из_копии_{value.CreatedAt.ToLocalTime():dd_MM}"
            : string.Empty;
        // The server list and the chosen target belong to the previous backup's server, so both
        // are reset.
        ServerDatabases.Clear();
        OtherDatabase = null;
        // The list is reloaded only when OtherBase is already the mode; the load starts without
        // being awaited.
        if (value is not null && IsOtherDatabase)
        {
            // Копия выбрана уже после того, как выбрали «В другую базу…».
            LoadServerDatabasesAsync();
        }
    }

    /// <summary>«В другую базу…» — список берётся с сервера, поэтому его нужно загрузить.</summary>
    partial void OnDatabaseModeChanged(DatabaseRestoreMode value)
    {
        // The load runs only when the list is empty, so switching back to OtherBase reuses the
        // list already fetched for the same backup.
        if (value == DatabaseRestoreMode.OtherBase && ServerDatabases.Count == 0)
        {
            LoadServerDatabasesAsync();
        }
    }
}
