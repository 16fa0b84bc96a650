/*
 * Edits one backup job in a form and turns the edits back into a job record that the service
 * stores. The constructor copies the job into observable fields and collections, and builds child
 * editors for storages, databases and OneC bases. It also starts an edition lookup that can
 * restrict features once the service answers. Commands edit the source, run-time and storage lists
 * and raise notifications for the derived flags and the Summary text. Saving runs in a fixed
 * order: TryBuildJob validates and assembles a copy of the original with the edited members
 * replaced, passwords go to the service, then the job itself, and CloseRequested reports the
 * outcome to the view.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BackupManager.Core.Ipc;
using BackupManager.Core.Model;
using BackupManager.UI.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BackupManager.UI.ViewModels;

/// <summary>
/// Редактор задания резервного копирования: что копировать, куда, когда и какие параметры
/// применять. Расписание описывается не строкой cron, а понятными настройками.
/// </summary>
public sealed partial class JobEditorViewModel : ObservableObject
{
    /// <summary>
    /// Tab positions that validation failures switch to so the faulty field is visible; source,
    /// database and OneC errors switch to tab 0 directly.
    /// </summary>
    private const int DestinationTabIndex = 1;
    private const int OptionsTabIndex = 3;

    private readonly ServiceConnection _connection;
    private readonly IDialogService _dialogs;
    /// <summary>
    /// The job as it was loaded; TryBuildJob derives the saved record from it with a
    /// with-expression, so members this editor never shows keep their stored values.
    /// </summary>
    private readonly BackupJob _original;
    /// <summary>
    /// Besides the title, this flag decides whether the kind picker is shown and whether
    /// LoadEditionAsync turns shadow copy on automatically.
    /// </summary>
    private readonly bool _isNew;

    /// <summary>
    /// The constructor assigns these backing fields directly, which skips the generated change
    /// callbacks and notifications while the form is being filled.
    /// </summary>
    [ObservableProperty] private string _name;
    [ObservableProperty] private bool _enabled;
    [ObservableProperty] private string _clientName = string.Empty;

    /// <summary>
    /// Куда кладутся копии. Первое хранилище — основное; дополнительные добавляются
    /// кнопкой «Добавить», и копия уходит на каждое из них.
    /// </summary>
    public ObservableCollection<JobStorageViewModel> Storages { get; }

    /// <summary>
    /// A new selection re-evaluates whether the remove and make-primary buttons are enabled.
    /// </summary>
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(RemoveStorageCommand))]
    [NotifyCanExecuteChangedFor(nameof(MakePrimaryStorageCommand))]
    private JobStorageViewModel? _selectedStorage;

    /// <summary>
    /// Passed to each storage's TryBuild, TrySavePasswordAsync and TryPrepareAsync;
    /// RenumberStorages raises its change notification whenever the list changes.
    /// </summary>
    public bool HasSeveralStorages => Storages.Count > 1;

    /// <summary>
    /// Allows at most five storages and keeps the free edition at one; AddStorage checks the same
    /// flag and picks its warning text by edition.
    /// </summary>
    public bool CanAddStorage => Storages.Count < 5 && !IsFreeEdition;

    [ObservableProperty] private ScheduleKind _scheduleKind;
    /// <summary>
    /// Start time as "hh:mm" text, read back only for interval schedules; for every other kind
    /// TryBuildJob takes the earliest entry of RunTimes as the main time instead.
    /// </summary>
    [ObservableProperty] private string _timeOfDay;
    /// <summary>
    /// Edit box for a run time: AddRunTime and ChangeRunTime parse it, and selecting an entry in
    /// the list copies that entry here.
    /// </summary>
    [ObservableProperty] private string _newRunTime = "12:00";
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(RemoveRunTimeCommand))]
    [NotifyCanExecuteChangedFor(nameof(ChangeRunTimeCommand))]
    private string? _selectedRunTime;
    /// <summary>
    /// Stepped by ChangeInterval in 15-minute units within 15 to 720 minutes; Summary formats it
    /// with FormatInterval.
    /// </summary>
    [ObservableProperty] private int _intervalMinutes;
    [ObservableProperty] private int _dayOfMonth;
    [ObservableProperty] private int _intervalDays;
    [ObservableProperty] private int _intervalMonths;
    [ObservableProperty] private System.DateTime _anchorDate = System.DateTime.Today;
    [ObservableProperty] private bool _runMissed;

    /// <summary>
    /// Stepper commands keep these three values in their ranges, and TryBuildJob checks or clamps
    /// them again before saving.
    /// </summary>
    [ObservableProperty] private int _keepLastCount;
    [ObservableProperty] private int _chainLength;
    [ObservableProperty] private int _maxAttempts;

    /// <summary>
    /// Pattern fields hold semicolon- or comma-separated text; the constructor joins the stored
    /// lists with "; " and SplitPatterns turns the text back into lists on save.
    /// </summary>
    [ObservableProperty] private string _includePatterns = string.Empty;
    [ObservableProperty] private string _excludePatterns = string.Empty;
    [ObservableProperty] private string _excludeDirectoryNames = string.Empty;

    [ObservableProperty] private ArchiveCompressionLevel _compression;
    [ObservableProperty] private BackupType _backupType;

    [ObservableProperty] private string _tempDirectory = string.Empty;

    /// <summary>
    /// The three radio flags and CanChangeShadowCopy are computed from this mode, so each of them
    /// is re-announced whenever it changes.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanChangeShadowCopy))]
    [NotifyPropertyChangedFor(nameof(ShadowCopyIsOff))]
    [NotifyPropertyChangedFor(nameof(ShadowCopyIsIfPossible))]
    [NotifyPropertyChangedFor(nameof(ShadowCopyIsRequired))]
    private ShadowCopyMode _shadowCopy;

    // ---- шифрование архива ----
    [ObservableProperty] private bool _encryptArchive;
    /// <summary>
    /// Plain-text password fields; TrySaveAsync sends a non-empty password to the service, and the
    /// job record stores only the secret id.
    /// </summary>
    [ObservableProperty] private string _archivePassword = string.Empty;
    [ObservableProperty] private string _archivePasswordRepeat = string.Empty;

    // Секрет (пароль архива) хранится в службе; в файле задания только id. Если у задания уже
    // есть id — пароль задан ранее, и пустые поля означают «не менять».
    private readonly string _archivePasswordSecretId;
    /// <summary>
    /// Chooses between the two hint texts and lets TryBuildJob accept empty password fields while
    /// encryption is on.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ArchivePasswordHint))]
    private bool _archivePasswordAlreadySaved;
    public string ArchivePasswordHint => ArchivePasswordAlreadySaved
        ? "Пароль сохранён у службы и не показывается. Оставьте поля пустыми, чтобы не менять его. Новый пароль действует для новых копий: старые копии при восстановлении попросят прежний пароль."
        : "Пароль хранится у службы зашифрованным; им шифруется каждая новая копия задания.";

    /// <summary>
    /// Starts false, so the form behaves as the full version until LoadEditionAsync receives a
    /// license answer.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(FullVersion))]
    [NotifyPropertyChangedFor(nameof(CanChangeShadowCopy))]
    [NotifyPropertyChangedFor(nameof(CanAddStorage))]
    private bool _isFreeEdition;

    /// <summary>
    /// Every tab switch re-announces Summary, so a view showing it re-reads the text and picks up
    /// edits that raise no Summary notification of their own.
    /// </summary>
    [ObservableProperty] private int _selectedTabIndex;

    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(RemoveSourceCommand))]
    private string? _selectedSource;

    [ObservableProperty] private string _title;

    /// <summary>
    /// Null means either a new job that has not chosen a kind yet or an older job whose content is
    /// not only files; every flag listed above is derived from it.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowKindPicker))]
    [NotifyPropertyChangedFor(nameof(ShowFiles))]
    [NotifyPropertyChangedFor(nameof(ShowDatabases))]
    [NotifyPropertyChangedFor(nameof(ShowOneC))]
    [NotifyPropertyChangedFor(nameof(IsBasesKind))]
    [NotifyPropertyChangedFor(nameof(ShowBackupTypeChoice))]
    [NotifyPropertyChangedFor(nameof(KindTitle))]
    [NotifyPropertyChangedFor(nameof(IsFilesKind))]
    [NotifyPropertyChangedFor(nameof(ShowChainLength))]
    [NotifyPropertyChangedFor(nameof(KeepCountHint))]
    private JobKind? _kind;

    /// <summary>
    /// Saved as true only for Files jobs with the Full type; TryBuildJob drops it for every other
    /// combination.
    /// </summary>
    [ObservableProperty] private bool _archivePerItem;

    public IReadOnlyList<EnumOption<ScheduleKind>> ScheduleKinds { get; } =
    [
        new(ScheduleKind.Manual, "Только вручную"),
        new(ScheduleKind.Daily, "Ежедневно"),
        new(ScheduleKind.Weekly, "По дням недели"),
        new(ScheduleKind.Monthly, "Ежемесячно"),
        new(ScheduleKind.EveryNHoursMinutes, "Через равные промежутки"),
        new(ScheduleKind.EveryNDays, "Раз в несколько дней"),
        new(ScheduleKind.EveryNMonths, "Раз в несколько месяцев"),
    ];

    /// <summary>
    /// Summary looks up the current BackupType and Compression in these lists with First, which
    /// throws InvalidOperationException if the value is missing from the list.
    /// </summary>
    public IReadOnlyList<EnumOption<BackupType>> BackupTypes { get; } =
    [
        new(BackupType.Full, "Каждый раз копировать всё"),
        new(BackupType.Incremental, "Полная копия, затем только изменения с прошлого раза"),
        new(BackupType.Differential, "Полная копия, затем все изменения после неё"),
    ];

    public IReadOnlyList<EnumOption<ArchiveCompressionLevel>> CompressionLevels { get; } =
    [
        new(ArchiveCompressionLevel.NoCompression, "Без сжатия — самый быстрый"),
        new(ArchiveCompressionLevel.Fastest, "Быстрое"),
        new(ArchiveCompressionLevel.Optimal, "Оптимальное"),
        new(ArchiveCompressionLevel.SmallestSize, "Максимальное — самый маленький архив"),
    ];

    public JobEditorViewModel(ServiceConnection connection, IDialogService dialogs, BackupJob job, bool isNew, string? copiedFrom = null)
    {
        _connection = connection;
        _dialogs = dialogs;
        _original = job;
        // When copiedFrom is given, the copy wording wins even if isNew is also true.
        Title = copiedFrom != null
            ? "Копия задания «" + copiedFrom + "»"
            : isNew ? "Новое задание" : "Задание «" + job.Name + "»";
        _name = job.Name;
        _enabled = job.Enabled;
        _clientName = job.ClientName ?? string.Empty;

        // Пароли задания, открытого для правки или скопированного, уже лежат у службы.
        var passwordsSaved = !isNew || copiedFrom != null;
        // Each storage from job.AllStorages gets its own child editor; Storages[0] below requires
        // that sequence to yield at least one storage.
        Storages = new ObservableCollection<JobStorageViewModel>(
            job.AllStorages.Select(storage => new JobStorageViewModel(connection, dialogs, storage, passwordsSaved)));
        // Subscribing first keeps numbers and derived flags current after every later add, remove
        // or move; the explicit call covers the initial list, because filling the collection
        // through its constructor raises no event.
        Storages.CollectionChanged += (_, _) => RenumberStorages();
        RenumberStorages();
        _selectedStorage = Storages[0];

        Database = new JobDatabaseViewModel(connection, dialogs, job.Database, passwordsSaved);
        OneC = new JobOneCViewModel(connection, dialogs, job.OneC, passwordsSaved);
        _shadowCopy = job.ShadowCopy;
        // Encryption starts switched on exactly when the job already names a secret id; otherwise
        // a fresh id built from a 32-digit hex Guid is prepared and used only if encryption is
        // switched on and saved.
        _encryptArchive = job.ArchivePasswordSecretId != null;
        _archivePasswordSecretId = job.ArchivePasswordSecretId ?? $"archive.password.{Guid.NewGuid():N}";
        // Only an edited or copied job that already has an id counts as having a stored password;
        // a new job must have one typed in.
        _archivePasswordAlreadySaved = passwordsSaved && job.ArchivePasswordSecretId != null;
        _isNew = isNew;

        // Задание прежней версии, которое копирует только файлы, открывается как «Файлы и папки».
        _kind = job.Kind ?? (isNew || JobItems.EffectiveKind(job) != EffectiveJobKind.Files
            ? default(JobKind?)
            : JobKind.Files);
        _archivePerItem = job.ArchivePerItem;
        // Not awaited: the license answer arrives later and then updates the edition flags and
        // possibly the shadow copy mode.
        _ = LoadEditionAsync();

        _scheduleKind = job.Schedule.Kind;
        // The "hh\:mm" format pads hours and minutes with zeros, so a time of 9:05 becomes
        // "09:05".
        _timeOfDay = job.Schedule.TimeOfDay.ToString(@"hh\:mm");
        _intervalMinutes = job.Schedule.IntervalMinutes;
        _dayOfMonth = job.Schedule.DayOfMonth;
        _intervalDays = job.Schedule.IntervalDays;
        _intervalMonths = job.Schedule.IntervalMonths;
        // A stored DateOnly becomes that date at midnight; without one, today is offered.
        _anchorDate = job.Schedule.AnchorDate?.ToDateTime(TimeOnly.MinValue) ?? DateTime.Today;
        _runMissed = job.Schedule.RunMissed;
        _keepLastCount = job.Retention.KeepLastCount;
        _chainLength = job.Retention.ChainLength;
        _maxAttempts = job.Retry.MaxAttempts;
        _compression = job.Compression;
        _backupType = job.Type;
        _tempDirectory = job.TempDirectory ?? string.Empty;
        _includePatterns = string.Join("; ", job.Filters.IncludePatterns);
        _excludePatterns = string.Join("; ", job.Filters.ExcludePatterns);
        _excludeDirectoryNames = string.Join("; ", job.Filters.ExcludeDirectoryNames);

        // Only the paths are kept here; BuildSources reattaches the archive roots when the job is
        // saved.
        Sources = new ObservableCollection<string>(job.Sources.Select(s => s.Path));

        // Неделя начинается с понедельника.
        DaysOfWeek = new ObservableCollection<DayOfWeekOption>(Enum.GetValues<DayOfWeek>()
            .OrderBy(d => d == DayOfWeek.Sunday ? 7 : (int)d)
            .Select(d => new DayOfWeekOption(d, job.Schedule.DaysOfWeek.Contains(d))));

        // The main time is merged with the extra times, duplicates are dropped and the rest are
        // sorted by time; for example, 21:00 with extras 09:00 and 21:00 gives "09:00" and
        // "21:00".
        RunTimes = new ObservableCollection<string>(job.Schedule.ExtraTimesOfDay
            .Prepend(job.Schedule.TimeOfDay)
            .Distinct()
            .OrderBy(t => t)
            .Select(t => t.ToString(@"hh\:mm")));
    }

    public ObservableCollection<string> Sources { get; }

    public ObservableCollection<DayOfWeekOption> DaysOfWeek { get; }

    public ObservableCollection<string> RunTimes { get; }

    public JobDatabaseViewModel Database { get; }

    public JobOneCViewModel OneC { get; }

    public bool FullVersion => !IsFreeEdition;

    /// <summary>Новое задание сначала предлагает выбрать, что оно копирует.</summary>
    public bool ShowKindPicker => _isNew && !Kind.HasValue;

    /// <summary>
    /// An explicit kind maps directly. With no kind, the editor falls back to what the original job
    /// actually contains, which drives ShowFiles, ShowDatabases and ShowOneC.
    /// </summary>
    private EffectiveJobKind Effective => Kind switch
    {
        JobKind.Databases => EffectiveJobKind.Databases,
        JobKind.OneC => EffectiveJobKind.OneC,
        JobKind.Files => EffectiveJobKind.Files,
        _ => JobItems.EffectiveKind(_original),
    };

    public bool IsFilesKind => Kind == JobKind.Files;

    public bool IsBasesKind => Kind is JobKind.Databases or JobKind.OneC;

    /// <summary>
    /// Both legacy flags apply only to existing jobs that have no stored kind, and they are judged
    /// from the original job's content.
    /// </summary>
    public bool IsLegacyMixed =>
        !Kind.HasValue && !_isNew && JobItems.EffectiveKind(_original) == EffectiveJobKind.Mixed;

    public bool IsLegacyBases =>
        !Kind.HasValue && !_isNew && JobItems.EffectiveKind(_original) is EffectiveJobKind.Databases or EffectiveJobKind.OneC;

    /// <summary>
    /// OneC jobs show the file list too, because AddOneCFolders and AddOneCBase put base folders
    /// into Sources.
    /// </summary>
    public bool ShowFiles => Effective is EffectiveJobKind.Files or EffectiveJobKind.OneC or EffectiveJobKind.Mixed;

    public bool ShowDatabases => Effective is EffectiveJobKind.Databases or EffectiveJobKind.Mixed;

    public bool ShowOneC => Effective is EffectiveJobKind.OneC or EffectiveJobKind.Mixed;

    public bool ShowBackupTypeChoice => !IsBasesKind;

    /// <summary>
    /// Chain length only matters for file jobs whose type is incremental or differential.
    /// </summary>
    public bool ShowChainLength => !IsBasesKind && BackupType != BackupType.Full;

    /// <summary>
    /// Base kinds get the per-base retention wording; files and legacy jobs get the chain
    /// explanation.
    /// </summary>
    public string KeepCountHint => !IsBasesKind
        ? "Для полных копий — сколько последних хранить. Для копий с изменениями это длина цепочки: набралось столько копий — следующая снова полная, а прежняя цепочка удаляется целиком. Старое удаляется только после того, как новая копия создана, выгружена и проверена."
        : "Сколько последних копий хранить — у каждой базы своё число. Старая копия удаляется только после того, как новая создана, выгружена и проверена.";

    public string KindTitle => Kind switch
    {
        JobKind.Files => "Файлы и папки",
        JobKind.Databases => "Базы данных — каждая база отдельным архивом",
        JobKind.OneC => "1С — каждая база отдельным архивом",
        _ => IsLegacyMixed ? "Задание прежней версии: папки, базы и 1С в одном архиве" : "Задание прежней версии",
    };

    [RelayCommand]
    private void ChooseKind(JobKind kind)
    {
        // The free edition may pick only Files; any other kind is refused with a warning and Kind
        // stays unchanged.
        if (kind != JobKind.Files && IsFreeEdition)
        {
            _dialogs.ShowWarning("Копии баз данных и 1С — в полной версии. В бесплатной редакции — задания «Файлы и папки».", "MilaNor");
            return;
        }

        Kind = kind;
        // Picking Databases switches database copying on immediately, and any kind other than
        // Files forces the Full type, matching TryBuildJob, which saves Full for base kinds.
        if (kind == JobKind.Databases)
        {
            Database.Enabled = true;
        }

        if (kind != JobKind.Files)
        {
            BackupType = BackupType.Full;
        }
    }

    public bool ManagedByHub => _original.ManagedByHub && HubJobsFeature.Enabled;

    /// <summary>
    /// In the free edition the mode is locked only while it is Off; an existing non-Off mode stays
    /// changeable.
    /// </summary>
    public bool CanChangeShadowCopy => FullVersion || ShadowCopy != ShadowCopyMode.Off;

    public string PaidHint =>
        "В полной версии — ключ с сайта DralaRex (сейчас — бесплатный ранний доступ) или подключение к центру отчётов («Настройки → Лицензия»).";

    public bool ShadowCopyIsOff
    {
        // Each radio flag compares against one mode. Assigning false is ignored, so clearing a
        // flag never changes the mode; only setting a flag to true selects its mode.
        get => ShadowCopy == ShadowCopyMode.Off;
        set
        {
            if (value)
                ShadowCopy = ShadowCopyMode.Off;
        }
    }

    public bool ShadowCopyIsIfPossible
    {
        get => ShadowCopy == ShadowCopyMode.IfPossible;
        set
        {
            if (value)
                ShadowCopy = ShadowCopyMode.IfPossible;
        }
    }

    public bool ShadowCopyIsRequired
    {
        get => ShadowCopy == ShadowCopyMode.Required;
        set
        {
            if (value)
                ShadowCopy = ShadowCopyMode.Required;
        }
    }

    public string BackupTypeHint => BackupType switch
    {
        BackupType.Incremental => "Сначала создаётся полная копия, дальше в каждую копию попадает только то, что изменилось с прошлого раза. Копии получаются маленькими и быстрыми. Для восстановления нужны полная копия и все последующие — программа скачивает их сама.",
        BackupType.Differential => "Сначала создаётся полная копия, дальше в каждую копию попадает всё, что изменилось после неё. Копии крупнее, чем при первом варианте, зато для восстановления нужны только полная копия и выбранная.",
        _ => "Каждый раз копируются все выбранные файлы. Самый простой вариант: любая копия восстанавливается сама по себе, но занимает больше места.",
    };

    public bool IsScheduled => ScheduleKind != ScheduleKind.Manual;

    public bool IsWeekly => ScheduleKind == ScheduleKind.Weekly;

    public bool IsMonthly => ScheduleKind == ScheduleKind.Monthly;

    public bool IsInterval => ScheduleKind == ScheduleKind.EveryNHoursMinutes;

    public bool IsEveryNDays => ScheduleKind == ScheduleKind.EveryNDays;

    public bool IsEveryNMonths => ScheduleKind == ScheduleKind.EveryNMonths;

    public bool ShowAnchorDate => IsEveryNDays || IsEveryNMonths;

    public bool ShowRunTimes => IsScheduled && !IsInterval;

    public event EventHandler<bool>? CloseRequested;

    /// <summary>
    /// Every schedule-dependent flag and the summary are re-announced because they are computed
    /// from the kind and are not stored.
    /// </summary>
    partial void OnScheduleKindChanged(ScheduleKind value)
    {
        OnPropertyChanged(nameof(IsScheduled));
        OnPropertyChanged(nameof(IsWeekly));
        OnPropertyChanged(nameof(IsMonthly));
        OnPropertyChanged(nameof(IsInterval));
        OnPropertyChanged(nameof(IsEveryNDays));
        OnPropertyChanged(nameof(IsEveryNMonths));
        OnPropertyChanged(nameof(ShowAnchorDate));
        OnPropertyChanged(nameof(ShowRunTimes));
        OnPropertyChanged(nameof(Summary));
    }

    partial void OnSelectedRunTimeChanged(string? value)
    {
        // Copies the selected time into the edit box so ChangeRunTime starts from the current
        // value; a null selection leaves the box as it is.
        if (value != null)
        {
            NewRunTime = value;
        }
    }

    partial void OnBackupTypeChanged(BackupType value)
    {
        OnPropertyChanged(nameof(ShowChainLength));
        OnPropertyChanged(nameof(BackupTypeHint));
        OnPropertyChanged(nameof(Summary));
    }

    partial void OnSelectedTabIndexChanged(int value) => OnPropertyChanged(nameof(Summary));

    private async Task LoadEditionAsync()
    {
        // A null answer, when the service cannot be reached, leaves the defaults in place, so the
        // form keeps full-version behaviour.
        var license = await _connection.TryInvokeAsync((client, token) => client.GetLicenseAsync(token));
        if (license == null)
            return;

        IsFreeEdition = license.IsFreeEdition;
        // Only the storages that exist now get the flag; AddStorage sets it on storages created
        // later.
        foreach (var storage in Storages)
            storage.IsFreeEdition = IsFreeEdition;

        // Новому заданию в полной версии сразу включается теневая копия, если это возможно.
        if (_isNew && !IsFreeEdition && ShadowCopy == ShadowCopyMode.Off)
        {
            ShadowCopy = ShadowCopyMode.IfPossible;
        }
    }

    // ---- вкладка 1С ----

    /// <summary>
    /// Добавляет в список источников папки отмеченных в мастере файловых баз 1С. Файлы .1CD
    /// заняты живым сеансом 1С, поэтому в полной версии включается и теневая копия.
    /// </summary>
    [RelayCommand]
    private void AddOneCFolders()
    {
        var added = 0;
        // Folders are compared without regard to case, and already listed ones are skipped; the
        // count decides both the message and whether shadow copy is switched on.
        foreach (var folder in OneC.SelectedFolders)
        {
            if (!Sources.Contains(folder, System.StringComparer.OrdinalIgnoreCase))
            {
                Sources.Add(folder);
                added++;
            }
        }

        // Shadow copy is raised only from Off, only in the full version and only when something
        // was actually added.
        if (added > 0 && ShadowCopy == ShadowCopyMode.Off && FullVersion)
        {
            ShadowCopy = ShadowCopyMode.IfPossible;
        }

        _dialogs.ShowInformation(
            added == 0
                ? "Папки отмеченных файловых баз уже есть в списке источников (или отмечены только серверные базы)."
                : $"Добавлено папок баз: {added}.",
            "MilaNor");
    }

    [RelayCommand]
    private void AddSource()
    {
        // A null result means the dialog was cancelled, and nothing changes.
        var folder = _dialogs.PickFolder("Выберите каталог для резервного копирования", null);
        if (folder == null)
        {
            return;
        }

        AddSourcePath(folder, "Этот каталог уже добавлен в задание.");
    }

    [RelayCommand]
    private void AddFileSource()
    {
        var file = _dialogs.PickFileToOpen("Выберите файл для резервного копирования", "Все файлы (*.*)|*.*", null);
        if (file == null)
        {
            return;
        }

        AddSourcePath(file, "Этот файл уже добавлен в задание.");
    }

    /// <summary>
    /// Добавляет в источники папку выбранного файла базы 1С.
    /// </summary>
    [RelayCommand]
    private void AddOneCBase()
    {
        var file = _dialogs.PickFileToOpen(
            "Выберите файл базы 1С (1Cv8.1CD)",
            "База 1С (1Cv8.1CD)|1Cv8.1CD;*.1CD|Все файлы (*.*)|*.*",
            null);
        if (file == null)
        {
            return;
        }

        // A bare file name yields an empty folder and a root path yields null, and in both cases
        // the command stops.
        var folder = Path.GetDirectoryName(file);
        if (string.IsNullOrEmpty(folder))
        {
            return;
        }

        AddSourcePath(folder, "Папка этой базы уже добавлена в задание.");
        // Shadow copy is switched on even when the folder was already listed, because
        // AddSourcePath only warns and does not report the duplicate.
        if (ShadowCopy == ShadowCopyMode.Off && FullVersion)
        {
            // Файлом базы почти всегда владеет живой сеанс 1С; теневая копия позволяет
            // снять копию с такого файла
            ShadowCopy = ShadowCopyMode.IfPossible;
        }
    }

    private void AddSourcePath(string path, string duplicateMessage)
    {
        // Paths are compared without regard to case, so "C:\Data" and "c:\data" count as the same
        // source.
        if (Sources.Contains(path, StringComparer.OrdinalIgnoreCase))
        {
            _dialogs.ShowWarning(duplicateMessage, "MilaNor");
            return;
        }

        Sources.Add(path);
        OnPropertyChanged(nameof(Summary));
    }

    [RelayCommand(CanExecute = nameof(HasSelectedSource))]
    private void RemoveSource()
    {
        if (SelectedSource is not null)
        {
            Sources.Remove(SelectedSource);
        }
    }

    private bool HasSelectedSource => SelectedSource is not null;

    [RelayCommand]
    private void AddRunTime()
    {
        // Parsing then reformatting normalises the input before the duplicate check; for example,
        // "9.05" is read as 09:05 and stored as "09:05".
        if (!TryParseTime(NewRunTime, out var time))
        {
            _dialogs.ShowWarning("Время запуска указывается в формате ЧЧ:ММ, например 21:30.", "MilaNor");
            return;
        }

        var formatted = time.ToString(@"hh\:mm");
        if (RunTimes.Contains(formatted))
        {
            _dialogs.ShowWarning($"Запуск в {formatted} уже есть в списке.", "MilaNor");
            return;
        }

        RunTimes.Add(formatted);
        SortRunTimes();
        SelectedRunTime = formatted;
        OnPropertyChanged(nameof(Summary));
    }

    [RelayCommand(CanExecute = nameof(CanRemoveRunTime))]
    private void ChangeRunTime()
    {
        if (SelectedRunTime is null)
        {
            return;
        }

        if (!TryParseTime(NewRunTime, out var time))
        {
            _dialogs.ShowWarning("Время запуска указывается в формате ЧЧ:ММ, например 21:30.", "MilaNor");
            return;
        }

        var formatted = time.ToString(@"hh\:mm");
        // An unchanged value returns quietly, so it is not reported as a duplicate of itself.
        if (string.Equals(formatted, SelectedRunTime, System.StringComparison.Ordinal))
        {
            return;
        }

        if (RunTimes.Contains(formatted))
        {
            _dialogs.ShowWarning($"Запуск в {formatted} уже есть в списке.", "MilaNor");
            return;
        }

        RunTimes[RunTimes.IndexOf(SelectedRunTime)] = formatted;
        SortRunTimes();
        SelectedRunTime = formatted;
        OnPropertyChanged(nameof(Summary));
    }

    [RelayCommand(CanExecute = nameof(CanRemoveRunTime))]
    private void RemoveRunTime()
    {
        if (SelectedRunTime is null)
        {
            return;
        }

        // The list must keep at least one time, because TryBuildJob takes the earliest entry as
        // the main time of the schedule.
        if (RunTimes.Count == 1)
        {
            _dialogs.ShowWarning(
                "Должно остаться хотя бы одно время запуска. " +
                "Чтобы задание не запускалось по расписанию, выберите вид «Только вручную».",
                "MilaNor");
            return;
        }

        RunTimes.Remove(SelectedRunTime);
        // After a removal the first remaining time becomes the selection, which also puts it into
        // the edit box.
        SelectedRunTime = RunTimes.FirstOrDefault();
        OnPropertyChanged(nameof(Summary));
    }

    private bool CanRemoveRunTime => SelectedRunTime is not null;

    /// <summary>
    /// The command parameter is parsed as a signed step; non-numeric text gives 0, which still
    /// clamps, so a stored 0 becomes 1 and 999 plus "1" stays 999.
    /// </summary>
    [RelayCommand]
    private void ChangeKeepCount(string delta) => KeepLastCount = System.Math.Clamp(KeepLastCount + ParseDelta(delta), 1, 999);

    [RelayCommand]
    private void ChangeChainLength(string delta) => ChainLength = System.Math.Clamp(ChainLength + ParseDelta(delta), 0, 999);

    [RelayCommand]
    private void ChangeAttempts(string delta) => MaxAttempts = System.Math.Clamp(MaxAttempts + ParseDelta(delta), 1, 20);

    [RelayCommand]
    private void ChangeDayOfMonth(string delta) => DayOfMonth = System.Math.Clamp(DayOfMonth + ParseDelta(delta), 1, 31);

    /// <summary>
    /// One step is 15 minutes: 60 with "1" gives 75, and 15 with "-1" stays at 15; the upper limit
    /// is 720 minutes, which is 12 hours.
    /// </summary>
    [RelayCommand]
    private void ChangeInterval(string delta) => IntervalMinutes = System.Math.Clamp(IntervalMinutes + ParseDelta(delta) * 15, 15, 720);

    [RelayCommand]
    private void ChangeIntervalDays(string delta) => IntervalDays = System.Math.Clamp(IntervalDays + ParseDelta(delta), 1, 366);

    [RelayCommand]
    private void ChangeIntervalMonths(string delta) => IntervalMonths = System.Math.Clamp(IntervalMonths + ParseDelta(delta), 1, 24);

    /// <summary>
    /// Any parameter that is not an integer counts as a step of zero.
    /// </summary>
    private static int ParseDelta(string delta) => int.TryParse(delta, out var value) ? value : 0;

    /// <summary>
    /// Сортирует список времён запуска по возрастанию.
    /// </summary>
    private void SortRunTimes()
    {
        var sorted = RunTimes.OrderBy(t => t, System.StringComparer.Ordinal).ToList();
        for (var i = 0; i < sorted.Count; i++)
        {
            if (!string.Equals(RunTimes[i], sorted[i], System.StringComparison.Ordinal))
            {
                RunTimes.Move(RunTimes.IndexOf(sorted[i]), i);
            }
        }
    }

    private static bool TryParseTime(string? text, out System.TimeSpan time)
    {
        // Commas and dots become colons before parsing. A bare "12" parses as twelve days and is
        // rejected by the range check, and a negative value is rejected too; only times from 00:00
        // up to but not including 24:00 pass.
        time = System.TimeSpan.Zero;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Принимаем время с точкой или запятой вместо двоеточия («03.00», «03,00»).
        return System.TimeSpan.TryParse(
            text.Trim().Replace('.', ':').Replace(',', ':'),
            out time) &&
               (time >= System.TimeSpan.Zero && time < System.TimeSpan.FromDays(1));
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (await TrySaveAsync())
        {
            CloseRequested?.Invoke(this, true);
        }
    }

    /// <summary>
    /// Собирает задание, передаёт службе пароли и просит службу сохранить задание.
    /// </summary>
    /// <returns><c>true</c>, если задание сохранено.</returns>
    private async Task<bool> TrySaveAsync()
    {
        if (!TryBuildJob(out var job, out var error))
        {
            _dialogs.ShowWarning(error, "MilaNor");
            return false;
        }

        // Пароли баз данных и 1С уходят службе до сохранения задания.
        if (!await Database.TrySavePasswordAsync("Задание не сохранено")
            || !await OneC.TrySavePasswordAsync("Задание не сохранено"))
        {
            // Database and OneC password errors point at the first tab, where those settings are
            // edited.
            SelectedTabIndex = 0;
            return false;
        }

        // Новый пароль уходит в службу при сохранении задания — файл задания пароля не хранит.
        if (EncryptArchive && !string.IsNullOrEmpty(ArchivePassword))
        {
            // Copied into locals so the lambda captures fixed values rather than the live
            // properties.
            var secretId = _archivePasswordSecretId;
            var password = ArchivePassword;
            if (!await _connection.TryInvokeAsync((client, token) => client.SetSecretAsync(secretId, password, token)))
            {
                _dialogs.ShowError("Пароль архива не сохранён: служба недоступна.", "Задание не сохранено");
                return false;
            }

            // From now on the hint text changes, and a repeated save with empty fields passes
            // validation.
            ArchivePasswordAlreadySaved = true;
        }

        foreach (var storage in Storages)
        {
            // The first storage whose password cannot be stored is selected and its tab is opened.
            if (!await storage.TrySavePasswordAsync("Задание не сохранено", HasSeveralStorages))
            {
                SelectedStorage = storage;
                SelectedTabIndex = DestinationTabIndex;
                return false;
            }
        }

        try
        {
            // False from TryInvokeAsync means the service could not be reached, while a
            // RemoteInvocationException from the RPC library means the service refused the job
            // with a message; only this call is inside the try.
            var saved = await _connection.TryInvokeAsync((client, token) => client.SaveJobAsync(job, token));
            if (!saved)
            {
                _dialogs.ShowError("Не удалось сохранить задание: служба недоступна.", "MilaNor");
                return false;
            }

            return true;
        }
        catch (StreamJsonRpc.RemoteInvocationException ex)
        {
            // Служба отвергла задание с понятным текстом — показываем его как есть
            _dialogs.ShowWarning(ex.Message, "Задание не сохранено");
            return false;
        }
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, false);

    [RelayCommand]
    private void PickTempDirectory()
    {
        // The current folder is offered as the starting point only when it is not blank.
        var folder = _dialogs.PickFolder("Папка для временного архива",
            string.IsNullOrWhiteSpace(TempDirectory) ? null : TempDirectory);
        if (folder != null)
        {
            TempDirectory = folder;
        }
    }

    [RelayCommand]
    private void ResetTempDirectory() => TempDirectory = string.Empty;

    // ---- хранилища ----

    [RelayCommand]
    private void AddStorage()
    {
        // Checked again here because the command itself has no CanExecute predicate.
        if (!CanAddStorage)
        {
            _dialogs.ShowWarning(IsFreeEdition ? "В бесплатной редакции у задания одно хранилище." : "У задания может быть не больше 5 хранилищ.", "MilaNor");
            return;
        }

        var added = JobStorageViewModel.CreateNew(_connection, _dialogs);
        added.IsFreeEdition = IsFreeEdition;
        // Adding to the collection fires CollectionChanged, so the new storage is numbered and the
        // derived flags refresh.
        Storages.Add(added);
        SelectedStorage = added;
    }

    [RelayCommand(CanExecute = nameof(CanRemoveStorage))]
    private void RemoveStorage()
    {
        // Keeps at least one storage even if the command is invoked directly, in line with
        // CanRemoveStorage.
        if (SelectedStorage is not { } storage || Storages.Count == 1)
            return;

        if (!_dialogs.Confirm(
            $"Убрать хранилище «{storage.Describe()}» из задания?\n\n" +
            "Копии, которые уже лежат там, не удаляются, но программа перестанет их показывать и чистить.",
            "Хранилище задания"))
        {
            return;
        }

        var index = Storages.IndexOf(storage);
        Storages.Remove(storage);
        // The selection moves to the storage that took the removed one's place, or to the new last
        // one. For example, removing position 2 of three selects Min(2, 1) = 1, and removing
        // position 0 selects the storage that moved up to 0.
        SelectedStorage = Storages[System.Math.Min(index, Storages.Count - 1)];
    }

    private bool CanRemoveStorage => SelectedStorage is not null && Storages.Count > 1;

    [RelayCommand(CanExecute = nameof(CanMakePrimaryStorage))]
    private void MakePrimaryStorage()
    {
        if (SelectedStorage is not { } storage)
            return;

        // Moving to index 0 fires CollectionChanged, so the numbers are recomputed and this
        // storage becomes number 1; the selection is then set to it again.
        Storages.Move(Storages.IndexOf(storage), 0);
        SelectedStorage = storage;
    }

    /// <summary>
    /// Only a storage that is not already the primary one can be promoted.
    /// </summary>
    private bool CanMakePrimaryStorage => SelectedStorage is { IsPrimary: false };

    [RelayCommand]
    private async Task TestStorageAsync()
    {
        // Checks run in two passes: every storage is prepared first and the first one that fails
        // stops everything with itself selected, then each prepared target is tested at the
        // service.
        var several = HasSeveralStorages;

        // Сначала все хранилища готовятся к проверке; первое, что не готово, выделяется.
        var targets = new List<(JobStorageViewModel Storage, StorageTarget Target)>();
        foreach (var storage in Storages)
        {
            var target = await storage.TryPrepareAsync("Проверка соединения", several);
            if (target is null)
            {
                SelectedStorage = storage;
                return;
            }

            targets.Add((storage, target));
        }

        var lines = new List<string>();
        var passed = 0;
        foreach (var (storage, target) in targets)
        {
            // A null result means the service is unreachable; the test then stops without a
            // combined report.
            var result = await _connection.TryInvokeAsync((client, token) => client.TestStorageTargetAsync(target, token));
            if (result is null)
            {
                _dialogs.ShowWarning("Служба недоступна, проверить соединение не удалось.", "MilaNor");
                return;
            }

            if (result.Success)
                passed++;

            // With a single storage the service's own step list is shown right away, as
            // information on success or as an error on failure.
            if (!several)
            {
                var detail = result.Steps.Count > 0 ? "\n\n" + string.Join("\n", result.Steps) : string.Empty;
                if (result.Success)
                    _dialogs.ShowInformation(result.Summary + detail, "Проверка соединения");
                else
                    _dialogs.ShowError(result.Summary + detail, "Проверка соединения");
                return;
            }

            // The storage description is appended only when the service summary does not already
            // contain it and the storage is not a network share, so each line names its target
            // once.
            var origin = result.Summary.Contains(storage.Describe(), StringComparison.OrdinalIgnoreCase) || storage.IsNetworkShare
                ? string.Empty
                : " " + storage.Describe();
            lines.Add($"{(result.Success ? "OK" : "ОШИБКА")}: №{storage.Number}{origin} — {result.Summary}");
        }

        // The combined report counts how many storages answered and is shown as an error unless
        // all of them did.
        var detailText = (passed == targets.Count
            ? $"Все хранилища задания отвечают ({passed})."
            : $"Отвечают не все хранилища: {passed} из {targets.Count}. Копии будут сохраняться только на ответившие.")
            + "\n\n" + string.Join("\n", lines);
        if (passed == targets.Count)
        {
            _dialogs.ShowInformation(detailText, "Проверка соединения");
        }
        else
        {
            _dialogs.ShowError(detailText, "Проверка соединения");
        }
    }

    /// <summary>
    /// Подписывает хранилища номерами по порядку и пересчитывает всё, что от состава зависит:
    /// команды кнопок, признак «их несколько» и перечень в сводке.
    /// </summary>
    private void RenumberStorages()
    {
        for (var i = 0; i < Storages.Count; i++)
        {
            Storages[i].Number = i + 1;
        }

        OnPropertyChanged(nameof(HasSeveralStorages));
        OnPropertyChanged(nameof(CanAddStorage));
        RemoveStorageCommand.NotifyCanExecuteChanged();
        MakePrimaryStorageCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(Summary));
    }

    /// <summary>
    /// Сводка настроек задания понятным языком.
    /// </summary>
    public string Summary
    {
        get
        {
            // Each source after the first goes on a new line indented by four spaces under the
            // "Копируем" heading.
            var sources = Sources.Count == 0 ? "не выбраны" : string.Join(System.Environment.NewLine + "    ", Sources);
            var runs = string.Join(", ", RunTimes);
            // The schedule text uses the joined run times, except for interval schedules, which
            // use the interval and the TimeOfDay start field instead.
            var when = ScheduleKind switch
            {
                ScheduleKind.Manual => "только вручную",
                ScheduleKind.Daily => $"ежедневно в {runs}",
                ScheduleKind.Weekly =>
                    $"в {runs}, дни: " + string.Join(", ", DaysOfWeek.Where(d => d.IsSelected).Select(d => d.Title)),
                ScheduleKind.Monthly => $"ежемесячно {DayOfMonth} числа в {runs}",
                ScheduleKind.EveryNHoursMinutes => $"каждые {FormatInterval(IntervalMinutes)}, начиная с {TimeOfDay}",
                ScheduleKind.EveryNDays => $"раз в {IntervalDays} дн. от {AnchorDate:dd.MM.yyyy} в {runs}",
                ScheduleKind.EveryNMonths =>
                    $"раз в {IntervalMonths} мес., {DayOfMonth} числа, от {AnchorDate:MM.yyyy} в {runs}",
                _ => ScheduleKind.ToString(),
            };
            var includeMask = string.IsNullOrWhiteSpace(IncludePatterns)
                ? "все файлы"
                : "только " + IncludePatterns;

            // Sections appear only when the derived flags show them; with several storages each
            // gets its own numbered line, and the primary one is marked.
            return
                $"Задание: {Name}{(Enabled ? string.Empty : " (отключено)")}{System.Environment.NewLine}" +
                $"Клиент: {(string.IsNullOrWhiteSpace(ClientName) ? "не указан" : ClientName.Trim())}{System.Environment.NewLine}" +
                $"{(ShowFiles
                    ? $"Копируем:{System.Environment.NewLine}    {sources}{System.Environment.NewLine}"
                    : string.Empty)}" +
                $"{(ShowDatabases ? $"Базы данных: {Database.SummaryLine}{System.Environment.NewLine}" : string.Empty)}" +
                $"{(ShowOneC ? $"Базы 1С: {OneC.SummaryLine}{System.Environment.NewLine}" : string.Empty)}" +
                $"Шифрование архива: {(EncryptArchive ? "AES-256, пароль хранится у службы" : "нет")}{System.Environment.NewLine}" +
                $"{(ShowFiles ? $"Отбор файлов: {includeMask}{(string.IsNullOrWhiteSpace(ExcludePatterns) ? string.Empty : $", кроме {ExcludePatterns}")}{System.Environment.NewLine}" : string.Empty)}" +
                (Storages.Count == 1
                    ? $"Куда: {Storages[0].SummaryLine}"
                    : "Куда (копия уходит на каждое):" + string.Concat(Storages.Select(
                        storage => $"{System.Environment.NewLine}    {storage.Number}. {storage.SummaryLine}" +
                            (storage.IsPrimary ? " — основное" : string.Empty)))) + System.Environment.NewLine +
                $"Расписание: {when}{(RunMissed ? ", пропущенный запуск выполняется после включения компьютера" : string.Empty)}{System.Environment.NewLine}" +
                $"Вид копии: {BackupTypes.First(t => t.Value == BackupType).Title}{System.Environment.NewLine}" +
                $"Хранить копий: {KeepLastCount}; попыток при сбое: {MaxAttempts}{System.Environment.NewLine}" +
                $"Сжатие: {CompressionLevels.First(c => c.Value == Compression).Title}{System.Environment.NewLine}" +
                $"Временный архив: {(string.IsNullOrWhiteSpace(TempDirectory) ? "папка приложения" : TempDirectory)}, удаляется после выгрузки";
        }
    }

    private static string FormatInterval(int minutes)
    {
        // Examples: 45 gives "45 мин", 120 gives "2 ч", and 90 gives "1 ч 30 мин".
        if (minutes < 60)
        {
            return $"{minutes} мин";
        }

        var hours = minutes / 60;
        var rest = minutes % 60;
        return rest == 0 ? $"{hours} ч" : $"{hours} ч {rest} мин";
    }

    /// <summary>
    /// Собирает задание из значений интерфейса; ошибка возвращается текстом, понятным
    /// человеку.
    /// </summary>
    private bool TryBuildJob(out BackupJob job, out string error)
    {
        job = _original;
        error = string.Empty;

        if (string.IsNullOrWhiteSpace(Name))
        {
            error = "Укажите имя задания.";
            return false;
        }

        // True only for a new job without a kind; older jobs without a kind go on to the legacy
        // check below.
        if (ShowKindPicker)
        {
            error = "Выберите, что копирует задание: файлы и папки, базы данных или 1С.";
            return false;
        }

        if (Kind == JobKind.Files && Sources.Count == 0)
        {
            error = "Добавьте хотя бы одну папку или файл.";
            SelectedTabIndex = 0;
            return false;
        }

        if (Kind == JobKind.Databases && !Database.Enabled)
        {
            error = "Укажите сервер баз данных и выберите базы.";
            SelectedTabIndex = 0;
            return false;
        }

        // A OneC job passes with either OneC export switched on or at least one folder in Sources.
        if (Kind == JobKind.OneC && !OneC.Enabled && Sources.Count == 0)
        {
            error = "Выберите базы 1С: найдите их и отметьте выгрузку .dt или добавьте папки баз.";
            SelectedTabIndex = 0;
            return false;
        }

        // Задание прежней версии без вида: достаточно любого источника.
        if (Kind is null && Sources.Count == 0 && !Database.Enabled && !OneC.Enabled)
        {
            error = "Добавьте хотя бы одну папку или файл либо включите копирование баз данных или выгрузку 1С.";
            return false;
        }

        // Both child builders run for every kind, which also validates their fields; the results
        // are discarded later for kinds that do not use them.
        if (!Database.TryBuild(out var database, out error))
        {
            SelectedTabIndex = 0;
            return false;
        }

        if (!OneC.TryBuild(out var oneC, out error))
        {
            SelectedTabIndex = 0;
            return false;
        }

        if (EncryptArchive)
        {
            // A stored password with empty fields passes, because the two empty strings match in
            // the check below; a newly typed password must match its repeat exactly, case
            // included.
            if (!ArchivePasswordAlreadySaved && string.IsNullOrEmpty(ArchivePassword))
            {
                error = "Шифрование архива включено, а пароль не задан. "
                    + "Без пароля зашифрованные копии не восстановить.";
                SelectedTabIndex = OptionsTabIndex;
                return false;
            }

            if (!string.Equals(ArchivePassword, ArchivePasswordRepeat, System.StringComparison.Ordinal))
            {
                error = "Пароль архива и повтор не совпали.";
                SelectedTabIndex = OptionsTabIndex;
                return false;
            }
        }

        // Every entry is parsed again rather than trusted, because TryBuildJob needs TimeSpan
        // values for the schedule record.
        var runTimes = new List<System.TimeSpan>();
        foreach (var run in RunTimes)
        {
            if (!TryParseTime(run, out var runTime))
            {
                error = $"Время запуска «{run}» указано неверно: нужен формат ЧЧ:ММ, например 03:00.";
                return false;
            }

            runTimes.Add(runTime);
        }

        if (runTimes.Count == 0)
        {
            error = "Добавьте хотя бы одно время запуска.";
            return false;
        }

        // Sorting puts the earliest time first: entries "21:30" and "09:00" save TimeOfDay as
        // 09:00 with an extra time of 21:30.
        runTimes = runTimes.Distinct().OrderBy(t => t).ToList();
        var timeOfDay = runTimes[0];

        // An interval schedule replaces the list with its start time, so ExtraTimesOfDay is saved
        // empty for it.
        if (ScheduleKind == ScheduleKind.EveryNHoursMinutes)
        {
            if (IntervalMinutes < 1)
            {
                error = "Шаг повтора должен быть не меньше одной минуты.";
                return false;
            }

            if (!TryParseTime(TimeOfDay, out timeOfDay))
            {
                error = "Время начала должно быть в формате ЧЧ:ММ, например 09:00.";
                return false;
            }

            // У повтора через промежутки одно время — время начала
            runTimes = new List<System.TimeSpan> { timeOfDay };
        }

        if (ScheduleKind == ScheduleKind.Weekly && DaysOfWeek.All(d => !d.IsSelected))
        {
            error = "Выберите хотя бы один день недели.";
            return false;
        }

        if (KeepLastCount < 1)
        {
            error = "Количество хранимых копий должно быть не меньше 1.";
            return false;
        }

        // The first storage that cannot be built is selected, the destination tab is opened and
        // its error text is returned.
        var storages = new List<StorageTarget>(Storages.Count);
        foreach (var storage in Storages)
        {
            if (!storage.TryBuild(HasSeveralStorages, out var target, out error))
            {
                SelectedStorage = storage;
                SelectedTabIndex = DestinationTabIndex;
                return false;
            }

            storages.Add(target);
        }

        // Only edited members are replaced; the filters, schedule, retention and retry records are
        // themselves copied from the original with with-expressions, so their other members
        // survive.
        job = _original with
        {
            Name = Name.Trim(),
            Enabled = Enabled,
            ClientName = string.IsNullOrWhiteSpace(ClientName) ? null : ClientName.Trim(),
            Kind = Kind,
            ArchivePerItem = Kind == JobKind.Files && ArchivePerItem && BackupType == BackupType.Full,
            Sources = Kind == JobKind.Databases ? [] : BuildSources(),
            Database = (Kind is JobKind.Files or JobKind.OneC) ? null : database,
            OneC = (Kind is JobKind.Files or JobKind.Databases) ? null : oneC,
            ShadowCopy = ShadowCopy,
            ArchivePasswordSecretId = EncryptArchive ? _archivePasswordSecretId : null,
            Filters = _original.Filters with
            {
                IncludePatterns = SplitPatterns(IncludePatterns),
                ExcludePatterns = SplitPatterns(ExcludePatterns),
                ExcludeDirectoryNames = SplitPatterns(ExcludeDirectoryNames),
            },
            Type = IsBasesKind ? BackupType.Full : BackupType,
            Compression = Compression,
            DeleteLocalArchiveAfterUpload = true,
            TempDirectory = string.IsNullOrWhiteSpace(TempDirectory) ? null : TempDirectory.Trim(),
            Storage = storages[0],
            AdditionalStorages = storages.Skip(1).ToList(),
            Schedule = _original.Schedule with
            {
                Kind = ScheduleKind,
                TimeOfDay = timeOfDay,
                ExtraTimesOfDay = runTimes.Skip(1).ToList(),
                IntervalMinutes = System.Math.Max(1, IntervalMinutes),
                DaysOfWeek = DaysOfWeek.Where(d => d.IsSelected).Select(d => d.Day).ToList(),
                DayOfMonth = System.Math.Clamp(DayOfMonth, 1, 31),
                IntervalDays = System.Math.Clamp(IntervalDays, 1, 366),
                IntervalMonths = System.Math.Clamp(IntervalMonths, 1, 24),
                AnchorDate = ScheduleKind is ScheduleKind.EveryNDays or ScheduleKind.EveryNMonths
                    ? System.DateOnly.FromDateTime(AnchorDate)
                    : _original.Schedule.AnchorDate,
                RunMissed = RunMissed,
            },
            Retention = _original.Retention with
            {
                KeepLastCount = KeepLastCount,
                ChainLength = System.Math.Max(0, ChainLength),
            },
            Retry = _original.Retry with { MaxAttempts = System.Math.Max(1, MaxAttempts) },
        };

        return true;
    }

    /// <summary>
    /// Источники задания. Уже бывший в задании путь сохраняет свой корень в архиве;
    /// новому пути выдаётся свободный корень, чтобы он не совпал с чужим.
    /// </summary>
    private List<BackupSource> BuildSources()
    {
        var byPath = _original.Sources.ToDictionary(s => s.Path, s => s, StringComparer.OrdinalIgnoreCase);
        var usedRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<BackupSource>(Sources.Count);
        foreach (var path in Sources)
        {
            // The old root is reused only if it is still unclaimed in this pass; otherwise the
            // path gets a fresh root.
            if (byPath.TryGetValue(path, out var original) && usedRoots.Add(original.ArchiveRoot))
            {
                result.Add(original with { Path = path });
                continue;
            }

            result.Add(new BackupSource { Path = path, ArchiveRoot = NextArchiveRoot(usedRoots) });
        }

        return result;
    }

    /// <summary>
    /// Tries source_1, source_2 and so on, and claims the first name not yet in the set, so the
    /// next call sees it as used.
    /// </summary>
    private static string NextArchiveRoot(HashSet<string> used)
    {
        for (var number = 1; ; number++)
        {
            var candidate = $"source_{number}";
            if (used.Add(candidate))
                return candidate;
        }
    }

    /// <summary>
    /// Both separators are accepted and blank entries are dropped: "*.tmp; *.bak,, " becomes
    /// "*.tmp" and "*.bak", and an empty string gives an empty list.
    /// </summary>
    private static List<string> SplitPatterns(string value) => value
        .Split([';', ','], System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
        .ToList();
}
