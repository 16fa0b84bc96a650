/*
 * Shows the service's recent log as a filtered list of warnings, errors and fatal entries, reports
 * how much space the log files take, and lets the user open the log folder, copy the shown text or
 * delete old logs. Each service call goes through the shared connection, and a null result is
 * treated as the service being unreachable. LoadAsync fetches the lines, filters them, then
 * fetches usage, which sets the directory that enables the open-folder command. Clearing checks
 * admin rights and asks for confirmation first, then reloads everything.
 */
using System.IO;
using BackupManager.Core.Ipc;
using BackupManager.UI.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BackupManager.UI.ViewModels;

/// <summary>
/// Вкладка «Журналы»: последние предупреждения и ошибки службы, место, которое занимают журналы, и их очистка.
/// </summary>
public sealed partial class LogsViewModel : ObservableObject, IRefreshable
{
    private readonly ServiceConnection _connection;
    private readonly IDialogService _dialogs;

    /// <summary>
    /// Set only from the usage reply, and every change re-evaluates OpenFolderCommand, so the
    /// button is enabled only after a non-blank directory has arrived.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenFolderCommand))]
    private string _logDirectory = string.Empty;

    [ObservableProperty]
    private string _logText = "Загрузка журнала…";

    [ObservableProperty]
    private string _usageText = string.Empty;

    /// <summary>
    /// Raw lines from the last successful fetch; ShowLines filters this snapshot and never changes
    /// it.
    /// </summary>
    private IReadOnlyList<string> _lines = [];

    public LogsViewModel(ServiceConnection connection, IDialogService dialogs)
    {
        _connection = connection;
        _dialogs = dialogs;
    }

    public Task RefreshAsync() => LoadAsync();

    [RelayCommand]
    private async Task LoadAsync()
    {
        // Requests the last 500 lines, so the hundred entries ShowLines keeps are the newest
        // notable ones within those 500 only.
        var lines = await _connection.TryInvokeAsync(
            (client, token) => client.GetRecentLogAsync(500, token));
        if (lines is null)
        {
            // Usage is not reloaded on failure, so UsageText and LogDirectory keep their previous
            // values.
            LogText = "Служба недоступна, журнал прочитать не удалось.";
            return;
        }

        _lines = lines;
        ShowLines();
        await LoadUsageAsync();
    }

    /// <summary>
    /// Показываются только предупреждения и ошибки, не больше ста последних: весь журнал в текстовом поле окну ни
    /// пользы не приносит, ни памяти не жалеет.
    /// </summary>
    private void ShowLines()
    {
        // A line counts if a bracketed level tag appears anywhere in it, matched ordinally, and
        // TakeLast keeps the newest matches in their original order.
        var notable = _lines
            .Where(line => line.Contains("[WRN]", StringComparison.Ordinal)
                || line.Contains("[ERR]", StringComparison.Ordinal)
                || line.Contains("[FTL]", StringComparison.Ordinal))
            .TakeLast(100)
            .ToList();

        LogText = notable.Count == 0
            ? "Ошибок и предупреждений нет."
            : string.Join(Environment.NewLine, notable);
    }

    private async Task LoadUsageAsync()
    {
        var usage = await _connection.TryInvokeAsync(
            (client, token) => client.GetLogUsageAsync(token));
        UsageText = usage is null
            ? string.Empty
            : $"Журналы занимают {FormatSize(usage.TotalSizeBytes)} в {usage.FileCount} файлах. {usage.RetentionSummary}.";
        // A failed usage call clears the directory, which disables the open-folder command.
        LogDirectory = usage?.Directory ?? string.Empty;
    }

    private bool HasLogDirectory => !string.IsNullOrWhiteSpace(LogDirectory);

    [RelayCommand(CanExecute = nameof(HasLogDirectory))]
    private void OpenFolder()
    {
        if (!_dialogs.OpenFolder(LogDirectory))
        {
            _dialogs.ShowWarning($"Каталог журналов «{LogDirectory}» недоступен.", "MilaNor");
        }
    }

    [RelayCommand]
    private void CopyLog()
    {
        if (!string.IsNullOrEmpty(LogText))
        {
            _dialogs.CopyToClipboard(LogText);
        }
    }

    [RelayCommand]
    private async Task ClearAsync()
    {
        // Returns without asking for confirmation when the admin check fails.
        if (!await _connection.EnsureAdminAsync())
        {
            return;
        }

        if (!_dialogs.Confirm(
                "Удалить файлы журналов?\n\nЖурнал за сегодня останется. История резервного копирования и сами копии не затрагиваются.",
                "Очистка журналов"))
        {
            return;
        }

        var info = await _connection.TryInvokeAsync(
            (client, token) => client.ClearLogsAsync(token));
        if (info is null)
        {
            _dialogs.ShowWarning("Служба недоступна, очистить журналы не удалось.", "MilaNor");
            return;
        }

        _dialogs.ShowInformation(
            info.RemovedFileCount == 0
                ? "Удалять нечего: кроме журнала за сегодня файлов нет."
                : $"Удалено файлов: {info.RemovedFileCount}. Освобождено {FormatSize(info.FreedBytes)}.",
            "Очистка журналов");
        // Reloading updates both the visible entries and the usage figures after the files are
        // removed.
        await LoadAsync();
    }

    /// <summary>
    /// Kilobytes are shown without decimals, while megabytes and gigabytes get one decimal. For
    /// example, 512 stays "512 Б", 2048 becomes "2 КБ", and 1,048,576 is the first value reported
    /// in megabytes.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        const long kilobyte = 1024;
        const long megabyte = 1024 * 1024;
        const long gigabyte = 1024L * 1024 * 1024;
        return bytes switch
        {
            >= gigabyte => $"{(double)bytes / gigabyte:N1} ГБ",
            >= megabyte => $"{(double)bytes / megabyte:N1} МБ",
            >= kilobyte => $"{(double)bytes / kilobyte:N0} КБ",
            _ => $"{bytes} Б",
        };
    }
}
