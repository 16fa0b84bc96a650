/*
 * Backs the 1C section of the job editor. It keeps a checklist of bases: the job's saved bases
 * start checked, and bases reported by the service are added unchecked. TryBuild turns the checked
 * bases into a OneCSource for saving. TrySavePasswordAsync sends a typed password to the service
 * under the same secret id that TryBuild writes into every base. Each OneCBaseOption wraps one
 * entry and derives its folder and display title from its connection string.
 */
using System.Collections.ObjectModel;
using System.IO;
using BackupManager.Core.Model;
using BackupManager.Infrastructure.Ipc;
using BackupManager.UI.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BackupManager.UI.ViewModels;

/// <summary>Блок «базы 1С» в редакторе задания: база файловая — выгрузка в .dt через конфигуратор.</summary>
public sealed partial class JobOneCViewModel : ObservableObject
{
    private readonly ServiceConnection _connection;
    private readonly IDialogService _dialogs;
    private readonly OneCSource? _original;
    /// <summary>
    /// Reuses the first non-empty secret id from the saved bases, so a new password overwrites the
    /// same secret. If there is none, a fresh "onec.password.&lt;32 hex digits&gt;" id is made for
    /// each editor instance.
    /// </summary>
    private readonly string _passwordSecretId;

    [ObservableProperty] private bool _enabled;
    [ObservableProperty] private string _user;
    [ObservableProperty] private string _password = string.Empty;
    [ObservableProperty] private bool _passwordAlreadySaved;
    [ObservableProperty] private string _platformPath;
    [ObservableProperty] private string _statusText = "Нажмите «Найти базы 1С» — программа соберёт базы из списков всех пользователей компьютера.";

    public JobOneCViewModel(ServiceConnection connection, IDialogService dialogs, OneCSource? source, bool passwordsSaved)
    {
        _connection = connection;
        _dialogs = dialogs;
        _original = source;
        _enabled = source is { Bases.Count: > 0 };
        // Only the first base with a non-empty user is read here, and TryBuild then writes this
        // single user into every selected base.
        _user = source?.Bases.FirstOrDefault(b => b.User.Length > 0)?.User ?? string.Empty;
        _platformPath = source?.PlatformPath ?? string.Empty;
        _passwordSecretId = source?.Bases.FirstOrDefault(b => b.PasswordSecretId.Length > 0)?.PasswordSecretId
                            ?? $"onec.password.{Guid.NewGuid():N}";
        // True only when the caller reports saved passwords and at least one saved base refers to
        // a secret.
        _passwordAlreadySaved = passwordsSaved && (source?.Bases.Any(b => b.PasswordSecretId.Length > 0) ?? false);
        Bases = new ObservableCollection<OneCBaseOption>(
            (source?.Bases ?? Array.Empty<OneCBase>()).Select(b => new OneCBaseOption(b.Name, b.Connection, "из задания") { IsSelected = true }));
    }

    /// <summary>Список баз: из задания и найденных на компьютере — галочки задают, что выгружать в .dt.</summary>
    public ObservableCollection<OneCBaseOption> Bases { get; }

    /// <summary>Каталоги выбранных файловых баз — их проверяют «Файлы и папки» и предпросмотр.</summary>
    public IEnumerable<string> SelectedFolders =>
        Bases.Where(b => b.IsSelected && b.Folder is not null).Select(b => b.Folder!);

    /// <summary>
    /// Example: enabled, with "Acc" and "HR" checked and User "admin", this gives "выгрузка .dt:
    /// Acc, HR (пользователь admin)".
    /// </summary>
    public string SummaryLine => Enabled
        ? "выгрузка .dt: " + string.Join(", ", Bases.Where(b => b.IsSelected).Select(b => b.Name))
            + (string.IsNullOrWhiteSpace(User) ? string.Empty : " (пользователь " + User + ")")
        : "нет";

    [RelayCommand]
    private async Task FindBasesAsync()
    {
        // If admin rights are not obtained, the method returns and leaves the status text as it
        // was.
        if (!await _connection.EnsureAdminAsync())
        {
            return;
        }

        StatusText = "Ищу базы 1С…";
        try
        {
            var bases = await _connection.TryInvokeAsync((client, token) => client.ListOneCBasesAsync(token), default);
            // A null result from TryInvokeAsync is treated as the service not answering.
            if (bases is null)
            {
                StatusText = "Служба не ответила.";
                return;
            }

            foreach (var found in bases)
            {
                // Connection strings are compared ignoring surrounding spaces, trailing semicolons
                // and case, so ` File="C:\Base"; ` matches `file="c:\base"`. Bases that are
                // already listed are not added again.
                var already = Bases.Any(b => string.Equals(
                    b.Connection.Trim().TrimEnd(';'), found.Connection.Trim().TrimEnd(';'),
                    StringComparison.OrdinalIgnoreCase));
                if (!already)
                {
                    Bases.Add(new OneCBaseOption(found.Name, found.Connection, found.ListedBy));
                }
            }

            // The count covers every base the service returned, including ones skipped above as
            // duplicates.
            StatusText = bases.Count == 0
                ? "Баз 1С в списках пользователей не найдено. Если базы есть — проверьте, что пользователи хоть раз открывали их через окно запуска 1С."
                : $"Найдено баз: {bases.Count}. Отметьте, какие выгружать в .dt.";
        }
        catch (StreamJsonRpc.RemoteInvocationException ex)
        {
            StatusText = ex.Message;
        }
    }

    [RelayCommand]
    private void PickPlatform()
    {
        // The filter admits only files named 1cv8.exe, and the dialog opens in the standard 1C
        // install folder.
        var path = _dialogs.PickFileToOpen("Конфигуратор 1С (1cv8.exe)", "1cv8.exe|1cv8.exe", @"C:\Program Files\1cv8");
        if (path is not null)
        {
            PlatformPath = path;
        }
    }

    /// <summary>Собирает блок 1С для сохранения; false — ошибка (текст в error, вкладка открыта).</summary>
    public bool TryBuild(out OneCSource? source, out string error)
    {
        source = null;
        error = string.Empty;
        // Disabled means success with a null source, so the job is saved without a 1C block.
        if (!Enabled)
        {
            return true;
        }

        var selected = Bases.Where(b => b.IsSelected).ToList();
        if (selected.Count == 0)
        {
            error = "Отметьте базы 1С для выгрузки .dt или снимите галочку «Выгружать базы 1С».";
            return false;
        }

        // An empty path is allowed and stored as null. Otherwise the file name must be 1cv8.exe in
        // any case, so "D:\1C\bin\1CV8.EXE" passes.
        if (!string.IsNullOrWhiteSpace(PlatformPath)
            && !string.Equals(Path.GetFileName(PlatformPath.Trim()), "1cv8.exe", StringComparison.OrdinalIgnoreCase))
        {
            error = "Путь к платформе 1С должен вести к 1cv8.exe.";
            return false;
        }

        // The secret id is kept when a password was saved earlier or has just been typed. In the
        // typed case, TrySavePasswordAsync must also succeed, or the bases point to a secret that
        // was never stored.
        var hasPassword = PasswordAlreadySaved || !string.IsNullOrEmpty(Password);
        // The `with` copy keeps every other property of the original block and replaces only Bases
        // and PlatformPath.
        source = (_original ?? new OneCSource()) with
        {
            Bases = selected.Select(b => new OneCBase
            {
                Name = b.Name,
                Connection = b.Connection,
                User = User.Trim(),
                PasswordSecretId = hasPassword ? _passwordSecretId : string.Empty,
            }).ToList(),
            PlatformPath = string.IsNullOrWhiteSpace(PlatformPath) ? null : PlatformPath.Trim(),
        };
        return true;
    }

    /// <summary>Сохраняет пароль пользователя 1С в закрытое хранилище службы; false — ошибка (текст уже показан).</summary>
    public async Task<bool> TrySavePasswordAsync(string title)
    {
        // With nothing new typed, or the block disabled, there is nothing to send and the call
        // counts as success.
        if (!Enabled || string.IsNullOrEmpty(Password))
        {
            return true;
        }

        var secretId = _passwordSecretId;
        var password = Password;
        if (!await _connection.TryInvokeAsync((client, token) => client.SetSecretAsync(secretId, password, token), default))
        {
            _dialogs.ShowError("Пароль пользователя 1С не сохранён: служба недоступна.", title);
            return false;
        }

        // From now on TryBuild keeps the secret id even if the password box is cleared.
        PasswordAlreadySaved = true;
        return true;
    }
}

/// <summary>Одна база 1С в списке выгрузки: из задания или найденная на компьютере.</summary>
public sealed partial class OneCBaseOption : ObservableObject
{
    [ObservableProperty] private bool _isSelected;

    public OneCBaseOption(string name, string connection, string listedBy)
    {
        Name = name;
        Connection = connection;
        ListedBy = listedBy;
    }

    public string Name { get; }
    public string Connection { get; }
    public string ListedBy { get; }
    /// <summary>
    /// When FileFolder gives no folder, the base is titled as a server base and is left out of
    /// SelectedFolders.
    /// </summary>
    public string? Folder => OneCConnection.FileFolder(Connection);
    public string Title => Folder is { } folder
        ? Name + " — " + folder
        : Name + " — сервер " + OneCConnection.ServerPath(Connection);
}
