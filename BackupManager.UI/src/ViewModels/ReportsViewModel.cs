using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BackupManager.UI.ViewModels;

/// <summary>
/// Единый экран «Отчёты / История» вместо трёх
/// независимых пунктов меню. Каждая вкладка делегирует отображение и
/// обновление своей существующей ViewModel; переключение автоматически
/// перезагружает активную вкладку.
/// </summary>
public sealed partial class ReportsViewModel : ObservableObject, IRefreshable
{
    public ReportsViewModel(
        BackupHistoryViewModel backupHistory,
        RestoreHistoryViewModel restoreHistory,
        LogsViewModel logs)
    {
        BackupHistory = backupHistory;
        RestoreHistory = restoreHistory;
        Logs = logs;
    }

    public BackupHistoryViewModel BackupHistory { get; }
    public RestoreHistoryViewModel RestoreHistory { get; }
    public LogsViewModel Logs { get; }

    [ObservableProperty]
    private ReportsTab _selectedTab;

    /// <summary>Индекс для 2-way binding c <see cref="System.Windows.Controls.TabControl"/> (порядок табов = порядок enum).</summary>
    public int SelectedTabIndex
    {
        get => (int)SelectedTab;
        // Any int is cast without a range check. A value with no named ReportsTab member is still
        // stored, and RefreshAsync then falls to its default arm.
        set => SelectedTab = (ReportsTab)value;
    }

    /// <summary>
    /// The default arm covers BackupHistory and any unnamed enum value.
    /// </summary>
    public Task RefreshAsync() => SelectedTab switch
    {
        ReportsTab.RestoreHistory => RestoreHistory.RefreshAsync(),
        ReportsTab.Logs => Logs.RefreshAsync(),
        _ => BackupHistory.RefreshAsync()
    };

    partial void OnSelectedTabChanged(ReportsTab value)
    {
        // The generated setter only announces SelectedTab, so without this a TabControl bound by
        // index would not follow changes made through SelectedTab.
        OnPropertyChanged(nameof(SelectedTabIndex));
        // The task is discarded, so failures are not observed here, and quick switching can start
        // overlapping refreshes.
        _ = RefreshAsync();
    }
}
