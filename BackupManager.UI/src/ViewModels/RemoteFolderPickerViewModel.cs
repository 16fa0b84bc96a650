/*
 * Drives a dialog that browses folders on a remote storage target through the service connection,
 * creates folders there and reports the chosen path through CloseRequested. Every navigation
 * command funnels into OpenAsync, which calls ListAsync and, on success, Apply. Apply rebuilds
 * Entries and syncs CurrentPath, AddressText, the selection and the status line. IsBusy is shared
 * state: ListAsync refuses to start while it is set, so an overlapping load returns null and is
 * dropped. ChosenPath is set only by Choose, just before CloseRequested is raised with true.
 */
using System.Collections.ObjectModel;
using System.Linq;
using BackupManager.Core.Ipc;
using BackupManager.Core.Model;
using BackupManager.Core.Storage;
using BackupManager.UI.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BackupManager.UI.ViewModels;

/// <summary>
/// Проводник по удалённому хранилищу с выбором папки для резервных копий.
/// Листинг каталогов и создание папок идут через службу.
/// </summary>
public sealed partial class RemoteFolderPickerViewModel : ObservableObject
{
    private readonly ServiceConnection _connection;
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Passed with every list and create call; its Host also forms the window title.
    /// </summary>
    private readonly StorageTarget _storage;

    public ObservableCollection<RemoteEntry> Entries { get; } = new();

    /// <summary>
    /// Changing the selection re-evaluates whether the open and copy-path commands can run.
    /// </summary>
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(OpenSelectedCommand), nameof(CopyPathCommand))]
    private RemoteEntry? _selectedEntry;

    /// <summary>
    /// GoUp is disabled exactly when this equals the root "/".
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoUpCommand))]
    private string _currentPath = "/";

    /// <summary>
    /// Kept apart from CurrentPath so that typing does not navigate until NavigateAsync runs.
    /// </summary>
    [ObservableProperty]
    private string _addressText = "/";

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>Строка состояния под списком: загрузка, ошибки, число элементов.</summary>
    [ObservableProperty]
    private string _statusText = string.Empty;

    public RemoteFolderPickerViewModel(ServiceConnection connection, IDialogService dialogs,
        StorageTarget storage, string initialPath)
    {
        _connection = connection;
        _dialogs = dialogs;
        _storage = storage;
        // The backing fields are set directly, so no change notifications fire during
        // construction.
        _currentPath = RemotePath.Normalize(initialPath);
        _addressText = _currentPath;
    }

    /// <summary>Выбранный путь (абсолютный, POSIX); пуст — если вариант «Отмена» или закрытие.</summary>
    public string? ChosenPath { get; private set; }

    public string Title => "Папка для копий — " + _storage.Host;

    /// <summary>Запрошено закрытие: отчитывается окно; <c>true</c> — подтверждено выбором.</summary>
    public event EventHandler<bool>? CloseRequested;

    /// <summary>
    /// Открыть папку по введённому пути, приводя его к существующему: если путь пропал
    /// (папку удалили, опечатка), поднимаемся к ближайшей, что есть. На корне цикл останавливается.
    /// </summary>
    /// <param name="path">Начальный путь; пустой — корень раздела.</param>
    public async Task OpenAsync(string? path)
    {
        var candidate = RemotePath.Normalize(path);
        while (true)
        {
            // Each failed attempt moves to RemotePath.GetParent of the candidate, and the loop
            // ends on the first success, a null result or the root.
            var listing = await ListAsync(candidate);
            if (listing is null) return;          // занят или служба недоступна

            if (listing.Success)
            {
                Apply(listing);
                return;
            }

            if (candidate == "/")
            {
                // Корень недоступен: показываем пустой список и ошибку в строке состояния.
                Entries.Clear();
                CurrentPath = "/";
                AddressText = "/";
                StatusText = listing.Error ?? "Не удалось получить список папок.";
                return;
            }

            StatusText = listing.Error ?? string.Empty;
            candidate = RemotePath.GetParent(candidate);
        }
    }

    [RelayCommand]
    private Task NavigateAsync() => OpenAsync(AddressText);

    [RelayCommand(CanExecute = nameof(CanOpenSelected))]
    private Task OpenSelectedAsync()
    {
        var entry = SelectedEntry;
        return entry is { IsFolder: true }
            ? OpenAsync(RemotePath.Combine(CurrentPath, entry.Name))
            : Task.CompletedTask;
    }

    private bool CanOpenSelected => SelectedEntry?.IsFolder == true;

    [RelayCommand(CanExecute = nameof(CanGoUp))]
    private Task GoUpAsync() => OpenAsync(RemotePath.GetParent(CurrentPath));

    private bool CanGoUp => CurrentPath != "/";

    [RelayCommand]
    private Task RefreshAsync() => OpenAsync(CurrentPath);

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void CopyPath()
    {
        var entry = SelectedEntry;
        // The copied path is the selected entry's name under the current folder, for files as well
        // as folders.
        var path = entry is null ? CurrentPath : RemotePath.Combine(CurrentPath, entry.Name);
        _dialogs.CopyToClipboard(path);
        StatusText = "Скопировано: " + path;
    }

    private bool HasSelection => SelectedEntry is not null;

    [RelayCommand]
    private async Task CreateFolderAsync()
    {
        var name = "Новая папка";
        // Picks the first name not taken among the loaded folders, ignoring case: if "Новая папка"
        // and "Новая папка (2)" exist, the result is "Новая папка (3)".
        for (var i = 2; Entries.Any(e => e.IsFolder && string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)); i++)
            name = $"Новая папка ({i})";

        await CreateFolderNamedAsync(name);
    }

    /// <summary>
    /// Создать папку в текущей с заранее известным именем и выделить её в обновлённом списке.
    /// </summary>
    /// <param name="name">Имя папки (сплошь пробелы — предупреждение, без обращения к службе).</param>
    public async Task CreateFolderNamedAsync(string name)
    {
        // Surrounding whitespace is removed before both the empty check and the service call.
        var folderName = name.Trim();
        if (folderName.Length == 0)
        {
            _dialogs.ShowWarning("Введите имя новой папки.", "Новая папка");
            return;
        }

        // While this is set, any ListAsync started meanwhile returns null and its navigation is
        // skipped.
        IsBusy = true;
        try
        {
            // Captured before awaiting, so the folder is created under the folder shown when the
            // command started.
            var parent = CurrentPath;
            var result = await _connection.TryInvokeAsync((client, token) =>
                client.CreateStorageFolderAsync(_storage, parent, folderName, token));

            // Null means the connection could not be used, as distinct from a failure the service
            // reports below.
            if (result is null)
            {
                _dialogs.ShowWarning("Служба недоступна, создать папку не удалось.", "Новая папка");
                return;
            }

            if (!result.Success)
            {
                _dialogs.ShowError(result.Error ?? "Не удалось создать папку.", "Новая папка");
                return;
            }

            // Служба возвращает листинг родительской папки; новая папка в нём выделяется.
            Apply(result);
            // If no folder matches the trimmed name, the selection stays cleared by Apply.
            SelectedEntry = Entries.FirstOrDefault(e => e.IsFolder &&
                string.Equals(e.Name, folderName, StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Выбрать путь: выделенную папку, либо текущую, если ничего не выделено; закрыть.</summary>
    [RelayCommand]
    private void Choose()
    {
        var entry = SelectedEntry;
        // A selected file is not chosen; the current folder is used instead.
        ChosenPath = entry is { IsFolder: true }
            ? RemotePath.Combine(CurrentPath, entry.Name)
            : CurrentPath;
        CloseRequested?.Invoke(this, true);
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, false);

    // ---- Листинг ----

    private async Task<StorageFolderListing?> ListAsync(string path)
    {
        // A second load while one is running returns null, which OpenAsync treats as nothing to
        // do.
        if (IsBusy) return null;

        IsBusy = true;
        StatusText = "Загрузка…";
        try
        {
            var listing = await _connection.TryInvokeAsync((client, token) =>
                client.ListStorageFoldersAsync(_storage, path, token));
            if (listing is null)
                StatusText = "Служба недоступна, список папок получить не удалось.";
            return listing;
        }
        finally
        {
            IsBusy = false;
            // Only the loading message is cleared, so the unavailability message set above
            // survives.
            if (StatusText == "Загрузка…") StatusText = string.Empty;
        }
    }

    private void Apply(StorageFolderListing listing)
    {
        // Folders come before files, each group in the order the service sent it.
        Entries.Clear();

        foreach (var child in listing.Folders)
            Entries.Add(RemoteEntry.Folder(child));

        foreach (var file in listing.Files)
            Entries.Add(RemoteEntry.File(file));

        // Taken from the listing, so the view shows the path the service reports rather than the
        // one requested.
        CurrentPath = listing.Path;
        AddressText = listing.Path;
        SelectedEntry = null;
        // For example, 3 folders and 2 files give "Элементов: 5, папок: 3"; with files only, the
        // folder count is left out.
        StatusText = Entries.Count == 0
            ? "Папка пуста."
            : $"Элементов: {Entries.Count}"
                + (listing.Folders.Count > 0 ? $", папок: {listing.Folders.Count}" : string.Empty);
    }
}
