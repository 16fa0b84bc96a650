using System.Collections.ObjectModel;
using System.Windows.Threading;
using BackupManager.Core.Ipc;
using BackupManager.Infrastructure.Ipc;
using BackupManager.UI.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace BackupManager.UI.ViewModels;

/// <summary>Сверяет коллекцию с пришедшим снимком, а не перезаписывает её целиком.
/// Полная перезапись раз в секунду для каждого активного задания заставляла XAML заново
/// создавать контролы прогресса, и полоса прогресса мигала.</summary>
internal static class ListSync
{
    public static void Apply<T>(ObservableCollection<T> target, IReadOnlyList<T> source, Func<T, T, bool> same)
    {
        // Walks backwards so that RemoveAt does not shift the indices still to be visited. Removes
        // every target item with no match in the snapshot, so later steps only see items that
        // stay.
        for (var i = target.Count - 1; i >= 0; i--)
        {
            if (!source.Any(item => same(item, target[i])))
                target.RemoveAt(i);
        }
        // After this pass the target holds the snapshot's items in the snapshot's order, with each
        // item at index i once step i is done. This assumes the same predicate matches at most one
        // item per side.
        for (var i = 0; i < source.Count; i++)
        {
            var item = source[i];
            var current = IndexOf(target, item, same);
            if (current < 0)
            {
                // Math.Min guards the insert when earlier snapshot items had no match. Inserting
                // at i is then the same as appending.
                target.Insert(Math.Min(i, target.Count), item);
                continue;
            }
            // Only replaces the item when its value changed, so unchanged items raise no Replace
            // notification and their controls are kept.
            if (!EqualityComparer<T>.Default.Equals(target[current], item))
                target[current] = item;
            // Move rather than remove and insert, so the bound control for this item survives
            // reordering.
            if (current != i)
                target.Move(current, i);
        }
    }

    /// <summary>
    /// Linear scan, so Apply is quadratic in the list length. This is fine for the short lists it
    /// syncs.
    /// </summary>
    private static int IndexOf<T>(ObservableCollection<T> target, T wanted, Func<T, T, bool> same)
    {
        for (var i = 0; i < target.Count; i++)
            if (same(target[i], wanted)) return i;
        return -1;
    }
}

/// <summary>Главное окно: навигация по разделам и сводка состояния службы.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    private readonly ServiceConnection _connection;
    private SessionCapacityProbe? _capacityProbe;
    private readonly IDialogService _dialogs;
    private readonly ILoggerFactory _loggerFactory;
    private readonly DispatcherTimer _refreshTimer;
    /// <summary>Как часто окно опрашивает службу, когда операций не выполняется.</summary>
    private static readonly TimeSpan IdleRefreshInterval = TimeSpan.FromSeconds(5);

    /// <summary>Пока идёт операция, опрашиваем службу быстрее — иначе прогресс ползёт рывками каждые 5 секунд.</summary>
    private static readonly TimeSpan BusyRefreshInterval = TimeSpan.FromSeconds(1);
    /// <summary>Пока окно скрыто в лоток, данные никто не видит — опрашиваем службу реже.</summary>
    private static readonly TimeSpan HiddenRefreshInterval = TimeSpan.FromMinutes(1);

    /// <summary>Лицензия меняется редко — статус из службы проверяем раз в минуту, а не каждые 5 секунд.</summary>
    private static readonly TimeSpan LicenseRefreshInterval = TimeSpan.FromMinutes(1);

    /// <summary>Статус обновлений проверяем раз в минуту, пока установщик не работает.</summary>
    private static readonly TimeSpan UpdateRefreshInterval = TimeSpan.FromMinutes(1);

    /// <summary>Во время работы установщика окно опрашивает службу чаще.</summary>
    private static readonly TimeSpan UpdatingRefreshInterval = TimeSpan.FromSeconds(3);

    /// <summary>Верхняя граница интервала повторного подключения к недоступной службе.</summary>
    private static readonly TimeSpan MaxReconnectInterval = TimeSpan.FromSeconds(15);

    [ObservableProperty] private AppSection _currentSection;
    [ObservableProperty] private ObservableObject _currentViewModel;
    [ObservableProperty] private bool _serviceAvailable;
    [ObservableProperty] private string _serviceStatusText = "Проверка связи со службой…";
    [ObservableProperty] private bool _schedulerPaused;
    private bool _windowVisible = true;

    /// <summary>Когда окно последний раз запрашивало статус лицензии.</summary>
    private long? _lastLicenseRefreshTicks;

    /// <summary>Когда окно последний раз запрашивало статус обновлений.</summary>
    private long? _lastUpdateRefreshTicks;

    /// <summary>Последняя ошибка службы, показанная пользователю.</summary>
    private string? _lastServiceError;

    /// <summary>Когда она была показана — чтобы не заваливать окно повтором одной и той же ошибки.</summary>
    private DateTimeOffset _lastServiceErrorShown;

    /// <summary>Сколько подряд опросов не застали службу: с ростом счётчика интервал
    /// растёт до <see cref="MaxReconnectInterval"/>. Удачный опрос обнуляет счётчик.</summary>
    private int _failedConnects;

    public MainViewModel(ServiceConnection connection, IDialogService dialogs, ILoggerFactory loggerFactory)
    {
        _connection = connection;
        _dialogs = dialogs;
        _loggerFactory = loggerFactory;
        ActiveOperations = new ActiveOperationsViewModel(connection, dialogs);
        Dashboard = new DashboardViewModel(connection, dialogs, ActiveOperations);
        Jobs = new JobsViewModel(connection, dialogs, ActiveOperations);
        Restore = new RestoreViewModel(connection, dialogs);
        BackupHistory = new BackupHistoryViewModel(connection, dialogs);
        RestoreHistory = new RestoreHistoryViewModel(connection, dialogs);
        Logs = new LogsViewModel(connection, dialogs);
        Reports = new ReportsViewModel(BackupHistory, RestoreHistory, Logs);
        License = new LicenseViewModel(connection, dialogs);
        License.PropertyChanged += (_, e) =>
        {
            // Иначе плашка лицензии не обновится до ближайшего другого изменения окна.
            if (e.PropertyName == nameof(LicenseViewModel.ShowBanner))
                OnPropertyChanged(nameof(ShowLicenseBanner));
            if (e.PropertyName == nameof(LicenseViewModel.IsLocked))
            {
                OnPropertyChanged(nameof(FullAccess));
                // Losing the license while an unlocked section is open moves the user to settings
                // at once, not on the next navigation.
                if (License.IsLocked
                    && CurrentSection is not (AppSection.Restore or AppSection.Settings))
                    Navigate(AppSection.Settings);
            }
        };
        Settings = new SettingsViewModel(connection, dialogs, License);
        Update = new UpdateViewModel(connection, dialogs);
        Update.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(UpdateViewModel.ShowBanner))
                OnPropertyChanged(nameof(ShowUpdateBanner));
            if (e.PropertyName == nameof(UpdateViewModel.InProgress)
                && Update.InProgress
                && _refreshTimer?.Interval > UpdatingRefreshInterval)
                _refreshTimer.Interval = UpdatingRefreshInterval;
        };

        Update.InstallerStarting += (_, _) =>
        {
            var logger = _loggerFactory.CreateLogger<MainViewModel>();
            logger.LogWarning("Служба запускает установщик обновления — окно закрывается, чтобы освободить свои файлы");
            // The relauncher starts before the exit request, because once the window closes
            // nothing here runs any more.
            UpdateRelauncher.Start(logger);
            ExitForUpdateRequested?.Invoke(this, EventArgs.Empty);
        };

        CurrentViewModel = Dashboard;

        _connection.StateChanged += (_, _) => UpdateConnectionState();
        _connection.OperationFailed += OnServiceOperationFailed;

        _refreshTimer = new DispatcherTimer { Interval = IdleRefreshInterval };
        _refreshTimer.Tick += async (_, _) => await RefreshCurrentAsync();
    }

    public ActiveOperationsViewModel ActiveOperations { get; }
    public DashboardViewModel Dashboard { get; }
    public JobsViewModel Jobs { get; }
    /// <summary>Показывать ли плашку об обновлении вверху окна.</summary>
    public bool ShowUpdateBanner => Update.ShowBanner;

    /// <summary>Просьба окну закрыться, чтобы установщик обновления мог заменить файлы программы.</summary>
    public event EventHandler? ExitForUpdateRequested;
    public RestoreViewModel Restore { get; }
    public BackupHistoryViewModel BackupHistory { get; }
    public RestoreHistoryViewModel RestoreHistory { get; }
    public LogsViewModel Logs { get; }
    public ReportsViewModel Reports { get; }
    public SettingsViewModel Settings { get; }
    public LicenseViewModel License { get; }

    /// <summary>Обновления — версия, проверка, установка.</summary>
    public UpdateViewModel Update { get; }

    /// <summary>Плашка лицензии — в разделе настроек не показывается.</summary>
    public bool ShowLicenseBanner => License.ShowBanner && CurrentSection != AppSection.Settings;

    /// <summary>
    /// The license banner depends on the section, so it must be re-evaluated on every section
    /// change.
    /// </summary>
    partial void OnCurrentSectionChanged(AppSection value) => OnPropertyChanged(nameof(ShowLicenseBanner));

    /// <summary>
    /// Первое подключение к службе при открытии окна; затем запускает периодический опрос.
    /// </summary>
    public async Task InitializeAsync()
    {
        // The timer starts in finally, so polling and reconnection attempts go on even if the
        // first connect threw.
        try { await ReconnectAsync(); }
        catch (Exception ex)
        {
            _loggerFactory.CreateLogger<MainViewModel>().LogError(ex, "Не удалось проверить связь со службой при запуске окна");
            ServiceStatusText = "Связь со службой проверить не удалось. Подробности в журнале.";
        }
        finally
        {
            _refreshTimer.Start();
        }
    }

    /// <summary>
    /// Показывает пользователю ошибку службы, не повторяя одну и ту же чаще раза в минуту.
    /// </summary>
    private void OnServiceOperationFailed(object? sender, Exception error)
    {
        var message = error.Message;
        var now = DateTimeOffset.UtcNow;
        // Повтор одной и той же ошибки в пределах минуты показывать пользователю нет смысла.
        if (message == _lastServiceError && now - _lastServiceErrorShown < TimeSpan.FromMinutes(1))
            return;
        _lastServiceError = message;
        _lastServiceErrorShown = now;

        // BeginInvoke shows the dialog on the UI dispatcher without blocking the caller. Without
        // an Application nothing is shown, but the dedupe state above is already updated.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => _dialogs.ShowError(
            "Служба отказала в выполнении запроса." + Environment.NewLine + Environment.NewLine
            + message + Environment.NewLine + Environment.NewLine
            + "Подробности записаны в журнал службы.", "MilaNor"));
    }

    [RelayCommand]
    private void OpenLicense() => Navigate(AppSection.Settings);

    /// <summary>Открывает раздел отчётов на нужной вкладке.</summary>
    [RelayCommand]
    private void OpenReports(ReportsTab tab)
    {
        Reports.SelectedTab = tab;
        Navigate(AppSection.Reports);
    }
    /// <summary>Без действующей лицензии доступен только восстановление — резервные копии уже созданы,
    /// их нужно уметь извлечь в любом случае.</summary>
    public bool FullAccess => !License.IsLocked;

    [RelayCommand]
    private void Navigate(AppSection section)
    {
        // Enforces the lock for every entry point, including commands bound in XAML. A locked user
        // asking for any other section lands in settings.
        if (License.IsLocked && section is not (AppSection.Restore or AppSection.Settings))
            section = AppSection.Settings;
        CurrentSection = section;
        CurrentViewModel = section switch
        {
            AppSection.Dashboard => Dashboard,
            AppSection.Jobs => Jobs,
            AppSection.Restore => Restore,
            AppSection.Reports => Reports,
            AppSection.Settings => Settings,
            _ => Dashboard
        };
        // Fire and forget. RefreshCurrentAsync catches and logs its own exceptions.
        _ = RefreshCurrentAsync();
    }

    /// <summary>
    /// Вызывается при смене видимости окна — скрытое в лоток опрашиваем реже,
    /// открытое — обновляем сразу.
    /// </summary>
    public void SetWindowVisible(bool visible)
    {
        // Repeated notifications with the same visibility are ignored, so they neither trigger
        // extra refreshes nor reset the interval.
        if (_windowVisible == visible)
            return;
        _windowVisible = visible;
        // The refresh also picks the visible-window interval again. Nothing else restores it after
        // the hidden one.
        if (visible)
            _ = RefreshCurrentAsync();
        else if (_refreshTimer is not null)
            _refreshTimer.Interval = HiddenRefreshInterval;
    }

    [RelayCommand]
    private async Task ReconnectAsync()
    {
        // A manual reconnect drops any backoff, so the next failure starts again from the shortest
        // interval.
        _failedConnects = 0;
        await _connection.ConnectAsync();
        UpdateConnectionState();
        if (ServiceAvailable)
            await RefreshCurrentAsync();
    }

    [RelayCommand]
    private async Task ToggleSchedulerAsync()
    {
        // Pausing the scheduler requires admin rights. If they are refused, nothing is sent.
        if (!await _connection.EnsureAdminAsync())
            return;

        var pause = !SchedulerPaused;
        var done = await _connection.TryInvokeAsync((client, token) => client.SetSchedulerPausedAsync(pause, token));

        if (pause && done)
            _dialogs.ShowInformation(
                "Планировщик приостановлен.\n\nУже выполняющееся резервное копирование продолжит работу — пауза действует только на новые запуски.",
                "MilaNor");

        // Reads the paused flag back from the service, not from the local toggle. The button then
        // shows the real state even if the call failed.
        await UpdateStatusAsync();
    }

    /// <summary>
    /// Опрашивает службу: статус, обновления (раз в минуту, чаще во время установки),
    /// выполняющиеся операции, лицензию (раз в минуту) и текущий раздел окна.
    /// Интервал таймера подбирается по результату опроса.
    /// </summary>
    private async Task RefreshCurrentAsync()
    {
        try
        {
            await UpdateStatusAsync();
            // With the service unreachable, nothing else is polled. The timer backs off through
            // ReconnectInterval instead.
            if (!ServiceAvailable)
            {
                _failedConnects++;
                _refreshTimer.Interval = ReconnectInterval(_failedConnects);
                return;
            }
            _failedConnects = 0;
            _capacityProbe ??= new SessionCapacityProbe(_connection);
            // Not awaited. The probe decides for itself whether it is due, and must not hold up
            // this poll.
            _ = _capacityProbe.RunIfDueAsync();
            // TickCount64 is monotonic, so changing the system clock cannot skip or repeat these
            // minute checks.
            var updateNow = Environment.TickCount64;
            // While an install is in progress, update status is read on every tick regardless of
            // the minute limit.
            if (Update.InProgress
                || _lastUpdateRefreshTicks is not { } updateLast
                || updateNow - updateLast >= UpdateRefreshInterval.TotalMilliseconds)
            {
                _lastUpdateRefreshTicks = updateNow;
                await Update.RefreshAsync();
            }
            // Когда окно скрыто в лоток, список невидим — нагружать им службу незачем.
            if (!_windowVisible)
            {
                if (_refreshTimer is not null)
                    _refreshTimer.Interval = Update.InProgress
                        ? UpdatingRefreshInterval
                        : HiddenRefreshInterval;
                return;
            }
            await ActiveOperations.RefreshAsync();
            var now = Environment.TickCount64;
            // A null stamp means the license has never been read, so the first visible poll always
            // reads it.
            if (_lastLicenseRefreshTicks is not { } licenseLast || now - licenseLast >= LicenseRefreshInterval.TotalMilliseconds)
            {
                _lastLicenseRefreshTicks = now;
                await License.RefreshAsync();
            }
            // Priority is running operations (1 s), then install (3 s), then idle (5 s).
            _refreshTimer.Interval = ActiveOperations.HasOperations
                ? BusyRefreshInterval
                : Update.InProgress
                    ? UpdatingRefreshInterval
                    : IdleRefreshInterval;
            // The current section refreshes last, after the shared state it may depend on.
            if (CurrentViewModel is IRefreshable refreshable)
                await refreshable.RefreshAsync();
        }
        catch (Exception ex)
        {
            _loggerFactory.CreateLogger<MainViewModel>().LogError(ex, "Ошибка обновления данных окна");
        }
    }

    /// <summary>Интервал до следующей попытки после серии отказов: удваивается от
    /// <see cref="IdleRefreshInterval"/>, но не превышает <see cref="MaxReconnectInterval"/>.</summary>
    private static TimeSpan ReconnectInterval(int failedConnects) =>
        TimeSpan.FromSeconds(Math.Min(
            IdleRefreshInterval.TotalSeconds * Math.Pow(2, Math.Min(failedConnects - 1, 4)),
            MaxReconnectInterval.TotalSeconds));

    private async Task UpdateStatusAsync()
    {
        var status = await _connection.TryInvokeAsync((client, token) => client.GetStatusAsync(token));
        UpdateConnectionState();
        // On null, the unavailable text set by UpdateConnectionState stays. The previous paused
        // flag is kept.
        if (status is null)
            return;

        SchedulerPaused = status.SchedulerPaused;

        var parts = new List<string>
        {
            "Служба запущена",
            "версия " + status.Version
        };
        if (status.RunningJobs > 0) parts.Add($"выполняется заданий: {status.RunningJobs}");
        if (status.SchedulerPaused) parts.Add("планировщик приостановлен");
        if (status.PendingReports > 0) parts.Add($"отчётов для центра в очереди: {status.PendingReports}");

        // For example, "Служба запущена · версия X · выполняется заданий: 2".
        ServiceStatusText = string.Join(" · ", parts);
    }

    /// <summary>Отражает состояние подключения к службе в баннере окна.</summary>
    private void UpdateConnectionState()
    {
        ServiceAvailable = _connection.State == ServiceConnectionState.Connected;
        if (!ServiceAvailable)
            ServiceStatusText = _connection.UnavailableReason ?? "Нет связи со службой копирования — подключаюсь заново…";
    }
}
