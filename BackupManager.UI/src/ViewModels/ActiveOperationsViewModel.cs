/*
 * Keeps a panel of the service's running operations in step with what the service reports.
 * RefreshAsync asks the service through ServiceConnection for the current list. When no answer
 * comes back it empties the panel; otherwise it merges the answer into Operations, matching rows
 * by OperationId so existing ActiveOperationRow objects are updated in place. CancelAsync checks
 * admin rights, asks the operator to confirm, sends the cancel request, warns when the cancel
 * failed or had nothing to stop, and then refreshes. Each row turns one ActiveOperationInfo into
 * display text: percent, a details line and a step log.
 */
using System.Collections.ObjectModel;
using BackupManager.Core.Ipc;
using BackupManager.UI.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BackupManager.UI.ViewModels;

/// <summary>
/// Список идущих на службе операций — панель на главном экране.
/// </summary>
public sealed partial class ActiveOperationsViewModel : ObservableObject
{
    private readonly ServiceConnection _connection;

    private readonly IDialogService _dialogs;

    /// <summary>
    /// Сохраняются <b>экземпляры</b> строк, обновляемые на месте: новый объект на каждом
    /// опросе заставил бы список перерисоваться целиком.
    /// </summary>
    public ObservableCollection<ActiveOperationRow> Operations { get; } = new();

    /// <summary>
    /// Есть что показать.
    /// </summary>
    [ObservableProperty]
    private bool _hasOperations;

    public ActiveOperationsViewModel(ServiceConnection connection, IDialogService dialogs)
    {
        _connection = connection;
        _dialogs = dialogs;
    }

    /// <summary>
    /// A null result from TryInvokeAsync is treated as no answer from the service. An empty list is
    /// a real answer and still goes through Merge, which then removes every row.
    /// </summary>
    public async Task RefreshAsync()
    {
        IReadOnlyList<ActiveOperationInfo>? operations = await _connection.TryInvokeAsync(
            static (client, token) => client.GetActiveOperationsAsync(token));
        if (operations is null)
        {
            Clear(); // служба выключена: показывать то, что могло уже кончиться, нельзя
            return;
        }

        Merge(operations);
    }

    /// <summary>
    /// Reconciles Operations with the snapshot in two passes: first each reported operation is
    /// added or updated, then rows whose OperationId no longer appears are dropped. Example: rows A
    /// and B with snapshot B and C leave B updated, C added and A removed.
    /// </summary>
    private void Merge(IReadOnlyList<ActiveOperationInfo> operations)
    {
        foreach (ActiveOperationInfo info in operations)
        {
            // Matching is by OperationId. A hit keeps the same row object, so its bindings and its
            // StepsOpen state, which Update never touches, survive the poll.
            ActiveOperationRow? row = Operations.FirstOrDefault(
                o => o.OperationId == info.OperationId);
            if (row is null)
            {
                Operations.Add(new ActiveOperationRow(info));
            }
            else
            {
                row.Update(info);
            }
        }

        // ToList copies the rows to remove first, because removing from Operations while
        // enumerating it directly would throw.
        foreach (ActiveOperationRow row in Operations.Where(
                     row => operations.All(info => info.OperationId != row.OperationId))
                     .ToList())
        {
            Operations.Remove(row);
        }

        // Set after both passes so it reflects the final row count.
        HasOperations = Operations.Count > 0;
    }

    private void Clear()
    {
        // The clear is skipped when the list is already empty, so a failed poll on an empty panel
        // raises no reset notification.
        if (Operations.Count > 0)
        {
            Operations.Clear();
        }

        HasOperations = false;
    }

    [RelayCommand]
    private async Task CancelAsync(ActiveOperationRow? row)
    {
        // Admin rights are checked before anything else. If EnsureAdminAsync returns false, the
        // command ends without showing any dialog of its own.
        if (!await _connection.EnsureAdminAsync())
        {
            return;
        }

        if (row is null)
        {
            return;
        }

        // The confirmation text depends on Kind: any kind other than Backup gets the restore
        // wording.
        string question = row.Kind == ActiveOperationKind.Backup
            ? $"Прервать резервное копирование «{row.Title}»?"
              + "\n\nУже созданные копии на сервере не пострадают: недоделанный архив будет удалён."
            : $"Прервать восстановление «{row.Title}»?"
              + "\n\nФайлы, распакованные к этому моменту, останутся в выбранной папке.";
        if (!_dialogs.Confirm(question, "Прервать операцию"))
        {
            return;
        }

        // The result is cast to bool? so that a null from TryInvokeAsync, meaning no answer, can
        // be told apart from the service's own false, meaning nothing was cancelled.
        bool? cancelled = await _connection.TryInvokeAsync(
            async (client, token) => (bool?)await client.CancelAsync(row.OperationId, token));
        if (cancelled is null)
        {
            _dialogs.ShowWarning("Служба недоступна, прервать операцию не удалось.",
                "MilaNor");
        }
        else if (cancelled == false)
        {
            // Уже закончилась сама между обновлениями панели.
            _dialogs.ShowWarning("Операция уже завершилась, прерывать нечего.",
                "MilaNor");
        }

        // Refresh runs after every outcome past the confirmation, so the row is updated or dropped
        // whether or not the cancel took effect.
        await RefreshAsync();
    }
}

/// <summary>
/// Одна строка панели — отражение одной операции на службе.
/// </summary>
public sealed partial class ActiveOperationRow : ObservableObject
{
    /// <summary>
    /// OperationId is fixed here and never changes, because Merge matches on it. The title and
    /// phase fields get values directly, and then Update assigns everything again through the
    /// properties.
    /// </summary>
    public ActiveOperationRow(ActiveOperationInfo info)
    {
        OperationId = info.OperationId;
        Kind = info.Kind;
        _title = info.Title;
        _phaseText = info.PhaseText;
        Update(info);
    }

    public Guid OperationId { get; }

    /// <summary>
    /// Settable because Update copies Kind from every new snapshot.
    /// </summary>
    public ActiveOperationKind Kind { get; private set; }

    [ObservableProperty]
    private string _title;

    [ObservableProperty]
    private string _phaseText;

    [ObservableProperty]
    private string _detailsText = string.Empty;

    [ObservableProperty]
    private double _percent;

    [ObservableProperty]
    private string _percentText = string.Empty;

    [ObservableProperty]
    private bool _isIndeterminate;

    /// <summary>
    /// Строка шагов работы по этапу — оператор видит, что происходит «сейчас».
    /// </summary>
    [ObservableProperty]
    private string _stepsText = string.Empty;

    /// <summary>
    /// Показан ли журнал этапа; по умолчанию свёрнут.
    /// </summary>
    [ObservableProperty]
    private bool _stepsOpen;

    /// <summary>
    /// Шагов нет — кнопку журнала прячут.
    /// </summary>
    public bool HasSteps => !string.IsNullOrEmpty(StepsText);

    /// <summary>
    /// HasSteps is computed, so a change to StepsText must raise its notification by hand for the
    /// journal button to appear or hide.
    /// </summary>
    partial void OnStepsTextChanged(string value) => OnPropertyChanged(nameof(HasSteps));

    [RelayCommand]
    private void ToggleSteps() => StepsOpen = !StepsOpen;

    public void Update(ActiveOperationInfo info)
    {
        Kind = info.Kind;
        Title = info.Title;
        PhaseText = info.PhaseText;

        // A null Fraction means progress is unknown: the bar is indeterminate, Percent is 0 and
        // the text is an ellipsis. A Fraction of 0.42 gives Percent of about 42 and PercentText
        // "42%".
        IsIndeterminate = info.Fraction is null;
        Percent = (info.Fraction ?? 0) * 100;
        PercentText = info.Fraction is { } fraction ? $"{fraction * 100:0}%" : "…";

        DetailsText = BuildDetails(info);
        // Steps are shown one per line. An empty list gives an empty string, which turns HasSteps
        // false.
        StepsText = string.Join(Environment.NewLine, info.Steps);
    }

    /// <summary>
    /// Builds the details line from optional pieces, each added only when its value means
    /// something, and joins them with a spaced dot. With no pieces, the result is an empty string.
    /// </summary>
    private static string BuildDetails(ActiveOperationInfo info)
    {
        List<string> parts = new();
        // A zero total is taken as unknown, so no "done of total" pair is shown. The files check
        // below follows the same rule.
        if (info.TotalBytes > 0)
        {
            parts.Add(
                $"{Application.Formatting.DisplayFormat.FormatSize(info.BytesProcessed)}"
                + $" из {Application.Formatting.DisplayFormat.FormatSize(info.TotalBytes)}");
        }

        if (info.TotalFiles > 0)
        {
            parts.Add($"файлов: {info.FilesProcessed} из {info.TotalFiles}");
        }

        // Speeds of 1024 bytes per second or less are left out. The value is truncated to long for
        // formatting.
        if (info.BytesPerSecond > 1024)
        {
            parts.Add(
                $"{Application.Formatting.DisplayFormat.FormatSize((long)info.BytesPerSecond)}/с");
        }

        // A null, zero or negative Eta is omitted.
        if (info.Eta is { } eta && eta > TimeSpan.Zero)
        {
            parts.Add("осталось ~" + Application.Formatting.DisplayFormat.FormatDuration(eta));
        }

        // The attempt number appears only from the second attempt on.
        if (info.Attempt > 1)
        {
            parts.Add($"попытка {info.Attempt}");
        }

        // The current file is added last, after the numeric pieces.
        if (!string.IsNullOrWhiteSpace(info.CurrentFile))
        {
            parts.Add(info.CurrentFile!);
        }

        return string.Join("  ·  ", parts);
    }
}
