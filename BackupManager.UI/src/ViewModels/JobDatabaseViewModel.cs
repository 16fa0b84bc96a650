/*
 * Edits one optional database source of a backup plan, using CommunityToolkit observable
 * properties. The constructor fills the fields from a stored DatabaseSource or from defaults.
 * Change hooks then raise notifications for the computed flags (IsMsSql, ShowCredentials,
 * ShowSelection, ChoiceIndex) that the form binds to. TryBuild checks the form and turns it into a
 * DatabaseSource that carries only a secret id. TrySavePasswordAsync sends the typed password to
 * the service under that same id. LoadDatabasesAsync chains the two: it builds a source with the
 * selection check relaxed, stores the password, asks the service for the server's databases and
 * refills the list, keeping earlier ticks.
 */
using System.Collections.ObjectModel;
using System.IO;
using BackupManager.Application.Formatting;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Model;
using BackupManager.Infrastructure.Ipc;
using BackupManager.UI.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using StreamJsonRpc;

namespace BackupManager.UI.ViewModels;

/// <summary>
/// Источник базы данных для плана: каким сервером пользоваться, под какой учётной записью и какие
/// базы копировать. Пароль хранит служба — в план попадает только идентификатор секрета.
/// </summary>
public sealed partial class JobDatabaseViewModel : ObservableObject
{
    private readonly ServiceConnection _connection;
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Fixed for the view model's lifetime: either the plan's existing id or "db.password." plus a
    /// GUID in N format (32 hex digits, no dashes). This keeps the id that TrySavePasswordAsync
    /// stores under equal to the one TryBuild writes into the source.
    /// </summary>
    private readonly string _secretId;

    public JobDatabaseViewModel(ServiceConnection connection, IDialogService dialogs, DatabaseSource? source, bool passwordAlreadySaved)
    {
        _connection = connection;
        _dialogs = dialogs;

        _enabled = source is not null;
        _secretId = source?.PasswordSecretId ?? $"db.password.{Guid.NewGuid():N}";
        _kind = source?.Kind ?? DatabaseKind.MsSql;
        _server = source?.Server ?? string.Empty;
        // Port defaults to 5432 whichever kind is chosen, and TryBuild copies it into the source
        // for both kinds.
        _port = source?.Port ?? 5432;
        _authentication = source?.Authentication ?? DatabaseAuthentication.SqlServer;
        _username = source?.Username ?? "sa";
        _trustServerCertificate = source?.TrustServerCertificate ?? false;
        _dumpDirectory = source?.DumpDirectory ?? string.Empty;
        _toolsDirectory = source?.ToolsDirectory ?? string.Empty;
        // An empty database list in a stored source means all user databases, the same form
        // TryBuild writes when AllDatabases is set.
        _allDatabases = source is null || source.Databases.Count == 0;
        // The flag is ignored for a new source, because its freshly generated secret id cannot
        // have a stored password yet.
        _passwordAlreadySaved = source is not null && passwordAlreadySaved;

        // Пока базы не запрошены у сервера, в списке только те, что записаны в плане, — все отмечены.
        Databases = new(source?.Databases.Select(name => new DatabaseOption(name, 0L, false, true)) ?? Array.Empty<DatabaseOption>());
    }

    /// <summary>
    /// Display labels for the kind picker, paired with their enum values.
    /// </summary>
    public IReadOnlyList<EnumOption<DatabaseKind>> Kinds { get; } =
    [
        new(DatabaseKind.MsSql, "Microsoft SQL Server (и Express)"),
        new(DatabaseKind.PostgreSql, "PostgreSQL")
    ];

    public IReadOnlyList<EnumOption<DatabaseAuthentication>> Authentications { get; } =
    [
        new(DatabaseAuthentication.SqlServer, "Имя и пароль SQL Server"),
        new(DatabaseAuthentication.Windows, "Учётная запись Windows (служба программы)")
    ];

    /// <summary>Базы сервера с отметками выбора; список очищается при смене вида сервера.</summary>
    public ObservableCollection<DatabaseOption> Databases { get; }

    public bool IsMsSql => Kind == DatabaseKind.MsSql;

    /// <summary>
    /// Shown only for SQL Server on another machine, e.g. "db01\SQLEXPRESS" is remote while
    /// ".\SQLEXPRESS" is not.
    /// </summary>
    public bool ShowSharedDumpFolder => IsMsSql && IsRemoteServer(Server);

    /// <summary>Сервер находится на другом компьютере, а не на этом.</summary>
    public static bool IsRemoteServer(string? server)
    {
        // Keeps only the host part. An instance name after a backslash and a port after a comma
        // are dropped, so " srv\INST " gives "srv" and "localhost,1433" gives "localhost". A blank
        // server gives an empty host, which counts as not remote.
        var host = (server ?? string.Empty).Trim().Split('\\', ',')[0].Trim();
        return host.Length > 0
            && !host.Equals(".", StringComparison.Ordinal)
            && !host.Equals("(local)", StringComparison.OrdinalIgnoreCase)
            && !host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            && !host.Equals("127.0.0.1", StringComparison.Ordinal)
            && !host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
    }

    public bool IsPostgreSql => Kind == DatabaseKind.PostgreSql;

    /// <summary>
    /// Windows authentication exists only for SQL Server, so PostgreSQL always shows the user name
    /// and password fields.
    /// </summary>
    public bool ShowCredentials => IsPostgreSql || Authentication == DatabaseAuthentication.SqlServer;

    public bool ShowSelection => !AllDatabases;

    /// <summary>Индекс переключателя выбора для RadioButton: 0 — все, 1 — отобранные.</summary>
    public int ChoiceIndex
    {
        get => AllDatabases ? 0 : 1;
        // Any value other than 0 switches to the selected-databases mode.
        set => AllDatabases = value == 0;
    }

    /// <summary>
    /// Example: PostgreSQL on "db" port 5432 with AllDatabases gives "PostgreSQL db:5432 — все
    /// пользовательские базы". In selective mode it lists the ticked names, joined with commas.
    /// </summary>
    public string SummaryLine => !Enabled
        ? "не копируются"
        : $"{(IsPostgreSql ? $"PostgreSQL {Server}:{Port}" : $"SQL Server {Server}")} — {(AllDatabases ? "все пользовательские базы" : string.Join(", ", Databases.Where(d => d.IsSelected).Select(d => d.Name)))}";

    /// <summary>
    /// Сборка источника. Возвращает false и текст ошибки, когда форма заполнена не по смыслу.
    /// Несохранённый пароль служба не получит — это проверяется отдельно.
    /// </summary>
    public bool TryBuild(out DatabaseSource? source, out string error)
    {
        source = null;
        error = string.Empty;
        // A disabled source is valid and yields a null source, meaning the plan copies no
        // databases.
        if (!Enabled)
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(Server))
        {
            error = "Впишите адрес сервера.";
            return false;
        }

        if (ShowCredentials && string.IsNullOrWhiteSpace(Username))
        {
            error = "Укажите имя пользователя сервера баз данных.";
            return false;
        }

        var selected = Databases.Where(d => d.IsSelected).Select(d => d.Name).ToList();
        if (!AllDatabases && selected.Count == 0)
        {
            error = "Отметьте хотя бы одну базу или выберите «Все пользовательские базы». Список баз показывает кнопка «Подключиться».";
            return false;
        }

        // Each directory is kept only for its own kind and is trimmed; a blank one becomes null.
        // PostgreSQL always stores SqlServer authentication, i.e. name-and-password login,
        // whatever was chosen while the kind was MsSql.
        source = new DatabaseSource
        {
            Kind = Kind,
            Server = Server.Trim(),
            Port = Port,
            Authentication = IsPostgreSql ? DatabaseAuthentication.SqlServer : Authentication,
            Username = ShowCredentials ? Username.Trim() : string.Empty,
            PasswordSecretId = _secretId,
            Databases = AllDatabases ? [] : selected,
            TrustServerCertificate = TrustServerCertificate,
            DumpDirectory = IsMsSql && !string.IsNullOrWhiteSpace(DumpDirectory) ? DumpDirectory.Trim() : null,
            ToolsDirectory = IsPostgreSql && !string.IsNullOrWhiteSpace(ToolsDirectory) ? ToolsDirectory.Trim() : null
        };
        return true;
    }

    /// <summary>Передаёт службе введённый в поле пароль для хранения.</summary>
    /// <returns>false, когда пароля нет ни в поле, ни в хранилище, или служба недоступна.</returns>
    public async Task<bool> TrySavePasswordAsync(string title)
    {
        // Nothing needs storing when the source is off or Windows authentication is used.
        if (!Enabled || !ShowCredentials)
        {
            return true;
        }

        if (!string.IsNullOrEmpty(Password))
        {
            // Copied into a local so the lambda sends the value as it was when the call was made.
            var password = Password;
            // A false result from TryInvokeAsync is reported as the service being unavailable.
            if (!await _connection.TryInvokeAsync((c, t) => c.SetSecretAsync(_secretId, password, t)))
            {
                _dialogs.ShowError("Не удалось сохранить пароль сервера баз данных: служба недоступна.", title);
                return false;
            }

            // Clears the field and marks the secret as stored, so later calls succeed without
            // retyping.
            Password = string.Empty;
            PasswordAlreadySaved = true;
            return true;
        }

        // An empty field is accepted only when a password is already stored.
        if (!PasswordAlreadySaved)
        {
            _dialogs.ShowWarning("Укажите пароль сервера баз данных.", title);
            return false;
        }

        return true;
    }

    /// <summary>Подключается к серверу и получает список баз.</summary>
    [RelayCommand]
    private async Task LoadDatabasesAsync()
    {
        var wasEnabled = Enabled;
        var listed = false;
        // Без включённого источника TryBuild не собрал бы его для подключения.
        Enabled = true;
        try
        {
            // Uses the relaxed build so that an empty tick list does not block fetching the list.
            if (!TryBuildForConnection(out var source, out var warning))
            {
                _dialogs.ShowWarning(warning, "Базы данных");
                return;
            }

            // The password goes to the service first, because the source sent for listing carries
            // only the secret id.
            if (!await TrySavePasswordAsync("Базы данных"))
            {
                return;
            }

            StatusText = "Подключение к серверу…";
            IReadOnlyList<DatabaseInfo>? databases;
            try
            {
                // A null result means the service could not be reached. A
                // RemoteInvocationException carries an error raised on the service side, such as a
                // failed login, whose message is shown in a dialog.
                databases = await _connection.TryInvokeAsync((c, t) => c.ListDatabasesAsync(source!, t));
            }
            catch (RemoteInvocationException error)
            {
                StatusText = "Подключиться не удалось.";
                _dialogs.ShowError(error.Message, "Базы данных");
                return;
            }

            if (databases is null)
            {
                StatusText = "Служба недоступна.";
                return;
            }

            // Служебные базы не предлагаются; отметки сохраняются за базами, отмеченными до запроса.
            var previousSelection = Databases.Where(d => d.IsSelected).Select(d => d.Name).ToHashSet(StringComparer.Ordinal);
            Databases.Clear();
            // System databases are filtered out here, so every option added has IsSystem false.
            foreach (var row in databases.Where(d => !d.IsSystem))
            {
                Databases.Add(new DatabaseOption(row.Name, row.SizeBytes, row.IsSystem, previousSelection.Contains(row.Name)));
            }

            listed = true;

            StatusText = "Подключено.";
        }
        finally
        {
            // The source stays switched on after a successful listing even if it was off before,
            // so databases fetched by the user are not silently dropped from the plan; with
            // nothing listed, or a failed connect, it returns to its earlier state.
            Enabled = wasEnabled || listed && Databases.Count > 0;
        }
    }

    /// <summary>Источник для подключения: выбор баз при этом не проверяется.</summary>
    private bool TryBuildForConnection(out DatabaseSource? source, out string error)
    {
        // AllDatabases is temporarily set true so that the at-least-one-ticked rule passes, and
        // the finally block always restores it. Each change runs OnAllDatabasesChanged, so
        // ShowSelection and ChoiceIndex notifications fire twice.
        var allDatabases = AllDatabases;
        AllDatabases = true;
        try
        {
            // TryBuild returns true with a null source when the source is disabled. The null check
            // turns that case into a failure with an empty error text.
            return TryBuild(out source, out error) && source is not null;
        }
        finally
        {
            AllDatabases = allDatabases;
        }
    }

    [RelayCommand]
    private void PickDumpDirectory()
    {
        var picked = _dialogs.PickFolder("Папка для файлов копий SQL Server", string.IsNullOrWhiteSpace(DumpDirectory) ? null : DumpDirectory);
        if (picked is null)
        {
            return;
        }

        try
        {
            // The chosen folder is converted by NetworkPaths.ToServicePath. If that throws
            // IOException, its message is shown and DumpDirectory keeps its old value.
            DumpDirectory = NetworkPaths.ToServicePath(picked);
        }
        catch (IOException error)
        {
            _dialogs.ShowWarning(error.Message, "Папка для файлов копий");
        }
    }

    [RelayCommand]
    private void PickToolsDirectory()
    {
        // The tools folder is stored exactly as picked, with no path conversion.
        var picked = _dialogs.PickFolder("Папка bin с pg_dump и pg_restore", string.IsNullOrWhiteSpace(ToolsDirectory) ? null : ToolsDirectory);
        if (picked is not null)
        {
            ToolsDirectory = picked;
        }
    }

    /// <summary>
    /// A default user name is swapped only while it still equals the other kind's default, so a
    /// name the user typed is kept. The database list is cleared, and the computed flags are
    /// notified by hand because they are not observable fields.
    /// </summary>
    partial void OnKindChanged(DatabaseKind value)
    {
        if (value == DatabaseKind.PostgreSql)
        {
            Authentication = DatabaseAuthentication.SqlServer;
            if (Username == "sa")
            {
                Username = "postgres";
            }

            // A backslash marks a SQL Server instance name, which has no meaning for PostgreSQL,
            // so the address falls back to localhost.
            if (Server.Contains('\\', StringComparison.Ordinal))
            {
                Server = "localhost";
            }
        }
        else if (Username == "postgres")
        {
            Username = "sa";
        }

        // Clearing also drops all ticks. In selective mode TryBuild then fails until the databases
        // are listed again.
        Databases.Clear();
        OnPropertyChanged(nameof(IsMsSql));
        OnPropertyChanged(nameof(ShowSharedDumpFolder));
        OnPropertyChanged(nameof(IsPostgreSql));
        OnPropertyChanged(nameof(ShowCredentials));
    }

    partial void OnAuthenticationChanged(DatabaseAuthentication value)
    {
        OnPropertyChanged(nameof(ShowCredentials));
    }

    partial void OnAllDatabasesChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowSelection));
        OnPropertyChanged(nameof(ChoiceIndex));
    }

    [ObservableProperty]
    private bool _enabled;

    [ObservableProperty]
    private DatabaseKind _kind;

    /// <summary>От адреса сервера зависит, показывать ли общую папку для файлов копий.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowSharedDumpFolder))]
    private string _server;

    [ObservableProperty]
    private int _port;

    [ObservableProperty]
    private DatabaseAuthentication _authentication;

    [ObservableProperty]
    private string _username;

    [ObservableProperty]
    private string _password = string.Empty;

    /// <summary>Пароль уже лежит в хранилище службы: вводить не нужно, оставлять пустым — нельзя.</summary>
    [ObservableProperty]
    private bool _passwordAlreadySaved;

    [ObservableProperty]
    private bool _trustServerCertificate;

    [ObservableProperty]
    private string _dumpDirectory;

    [ObservableProperty]
    private string _toolsDirectory;

    /// <summary>Копировать все пользовательские базы сервера, включая добавленные потом.</summary>
    [ObservableProperty]
    private bool _allDatabases;

    [ObservableProperty]
    private string _statusText = string.Empty;
}

/// <summary>База сервера с отметкой выбора для плана.</summary>
public sealed partial class DatabaseOption : ObservableObject
{
    /// <summary>
    /// The selection is written to the backing field, so building an option raises no change
    /// notification.
    /// </summary>
    public DatabaseOption(string name, long sizeBytes, bool isSystem, bool isSelected)
    {
        Name = name;
        SizeBytes = sizeBytes;
        IsSystem = isSystem;
        _isSelected = isSelected;
    }

    public string Name { get; }

    /// <summary>
    /// Zero, as for entries taken from the plan before the server is listed, leaves the size out of
    /// Title.
    /// </summary>
    public long SizeBytes { get; }

    public bool IsSystem { get; }

    /// <summary>Строка для списка: имя — размер — помета.</summary>
    public string Title => Name
        + (SizeBytes > 0 ? " — " + DisplayFormat.FormatSize(SizeBytes) : string.Empty)
        + (IsSystem ? " (служебная)" : string.Empty);

    [ObservableProperty]
    private bool _isSelected;
}
