using System.Runtime.InteropServices;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Errors;
using BackupManager.Core.Model;
using Microsoft.Extensions.Logging;

namespace BackupManager.Infrastructure.Storage;

/// <summary>
/// Подключает сетевую папку под указанной учётной записью через Multiple UNC Provider
/// (<c>WNetAddConnection2</c>) и отключает её по окончании.
/// </summary>
/// <remarks>
/// API подключения сетевой папки Windows — намеренно, а не System.Net.
/// A plain <c>\\server\share</c> path as an operation source or target relies on the
/// identity the process runs under; a scheduled task under LocalSystem or a service
/// account usually has no right to the NAS and no credentials at all.
///
/// Connections are reference-counted per share: two operations that use the same share
/// at the same moment must not close it out from under each other. The connection is
/// dropped when the last holder lets go.
/// </remarks>
public sealed class WindowsNetworkShareConnector : INetworkShareConnector
{
    private const int ResourceTypeDisk = 1;

    // Windows system error codes from the share connection.
    private const int ErrorAlreadyAssigned = 85;       // the local device name is already in use
    private const int ErrorAccessDenied = 5;           // access is denied
    private const int ErrorBadNetPath = 53;            // Сетевой путь не найден
    private const int ErrorNetworkAccessDenied = 65;   // Сетевой доступ запрещён
    private const int ErrorBadNetName = 67;            // this network name cannot be found
    private const int ErrorInvalidPassword = 86;       // the specified network password is not correct
    private const int ErrorSessionCredentialConflict = 1219; // second connection with the same server & other credentials
    private const int ErrorLogonFailure = 1326;        // Имя пользователя или пароль неверны
    private const int ErrorNoNetwork = 1222;           // Нет сети
    private const int ErrorBadDevice = 1200;           // the specified device name is invalid
    private const int ErrorNoSuchLogonSession = 1312;  // указанный сеанс входа не существует
    private const int ErrorNoNetOrBadPath = 1203;      // No network provider accepted the given network path
    private const int ErrorUnreachable = 1231;         // the network location cannot be reached

    // Чтение списка папок с сервера (NetShareEnum, level 1): целиком, без «возобновления».
    private const uint MaxPreferredLength = uint.MaxValue;
    private const uint ShareTypeMask = 0x0FFFFFFF; // маска типа в STYPE_*: спец-биты отбрасываются
    private const uint ShareTypeDisk = 0;          // STYPE_DISKTREE: обычная папка, не устройство/IPC

    // Сессии на одном сервере делятся: второе подключение с другими учётными данными
    // отклоняется Windows (1219), и проверка подключения задания отменяла бы подключение
    // настоящего резервного копирования к тому же серверу. Здесь — общий реестр открытых
    // подключений и сколько у каждого держателей.
    private static readonly Dictionary<string, int> Users = new(StringComparer.OrdinalIgnoreCase);

    private readonly ILogger<WindowsNetworkShareConnector> _logger;

    public WindowsNetworkShareConnector(ILogger<WindowsNetworkShareConnector> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public Task<IAsyncDisposable> ConnectAsync(string shareRoot, string username, string password,
        CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            // Logging in as a named user goes through the Windows Multiple UNC Provider.
            throw new ConfigurationException(
                "Подключение сетевой папки с именем и паролем доступно только в Windows.",
                $"Запрошено подключение «{shareRoot}» под пользователем «{username}» " +
                $"на платформе {RuntimeInformation.OSDescription}.");
        }

        cancellationToken.ThrowIfCancellationRequested();

        // Only trailing backslashes are trimmed. A path given with forward slashes or different
        // casing of the server name is sent as written.
        var remoteName = shareRoot.TrimEnd('\\');
        var resource = new NetResource { Type = ResourceTypeDisk, RemoteName = remoteName };

        // The call blocks on SMB authentication; run it off the caller's thread.
        return Task.Run<IAsyncDisposable>(() =>
        {
            // The flags argument is zero, so the connection is not remembered across logons and no
            // local drive letter is assigned, because LocalName stays null.
            var result = WNetAddConnection2(ref resource, password, username, 0);
            if (result == ErrorNoSuchLogonSession || result == ErrorLogonFailure)
            {
                // Локальная учётная запись сервера принимается только по полному имени
                // «компьютер\имя». Попытка идёт после отказа, а не заранее: то же имя в домене —
                // это другая учётная запись.
                var qualified = QualifiedForServer(remoteName, username);
                if (qualified is not null)
                {
                    // The resource is passed again unchanged. Only the account name differs, so a
                    // second refusal leaves the first code in result and the error reported names
                    // the original account.
                    var retried = WNetAddConnection2(ref resource, password, qualified, 0);
                    // ERROR_ALREADY_ASSIGNED on the retry counts as success, the same as on the
                    // first attempt.
                    if (retried == 0 || retried == ErrorAlreadyAssigned)
                    {
                        _logger.LogInformation(
                            "Сетевая папка {Share}: вход как «{User}» не прошёл (код {Code}), " +
                            "прошёл как «{Qualified}»",
                            shareRoot, username, result, qualified);
                        // From here on the retry's outcome stands in for the first one. Later logs
                        // and errors still show the name the caller gave, not the qualified one.
                        result = retried;
                    }
                }
            }

            // ERROR_ALREADY_ASSIGNED: the computer is already connected to this share;
            // reuse that connection rather than fail.
            if (result != 0 && result != ErrorAlreadyAssigned)
            {
                throw Translate(result, shareRoot, username);
            }

            _logger.LogDebug("Сетевая папка {Share} подключена под пользователем {User}", shareRoot, username);
            // The session is keyed by remoteName without the trailing backslash, so "\\nas\share"
            // and "\\nas\share\" share one count. Keys are compared case-insensitively.
            return Session.Open(remoteName, _logger);
        }, cancellationToken);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<string>> ListSharesAsync(string server, CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new ConfigurationException(
                "Список общих папок сервера доступен только в Windows.",
                $"Запрошены общие папки «{server}» на платформе {RuntimeInformation.OSDescription}.");
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Any number of leading and trailing slashes of either kind is stripped, and "\\" is put
        // back below. For example " //nas/ " becomes "nas", which is queried as "\\nas".
        var serverName = server.Trim().TrimStart('\\', '/').TrimEnd('\\', '/');

        // NetShareEnum блокируется на сетевом ожидании: не отдадим вызывающему потоку.
        return Task.Run<IReadOnlyList<string>>(() => EnumerateShares(serverName), cancellationToken);
    }

    private static IReadOnlyList<string> EnumerateShares(string serverName)
    {
        // With the maximum preferred length the whole list comes in one buffer, so the resume
        // handle is passed as zero and the total count is ignored.
        var error = NetShareEnum("\\\\" + serverName, 1, out var buffer,
            MaxPreferredLength, out var read, out _, IntPtr.Zero);
        if (error != 0)
        {
            // The username is empty, so a rejection code is reported with the no-login message
            // from Translate.
            throw Translate(error, "\\\\" + serverName, string.Empty);
        }

        // The buffer is freed only on success, because the API returned a buffer to free. On a
        // non-zero error code the method throws before this point.
        try
        {
            var shares = new List<string>();
            var size = Marshal.SizeOf<ShareInfo1>();
            for (var i = 0; i < read; i++)
            {
                // Entries are laid out back to back with a stride equal to the managed struct
                // size. That size must match SHARE_INFO_1, so the struct's fields and their order
                // cannot change.
                var share = Marshal.PtrToStructure<ShareInfo1>(buffer + i * size);
                // The high bits, special and temporary, are masked off so that admin shares such
                // as C$ still report as disk trees. They are then dropped by the '$' check below.
                if ((share.Type & ShareTypeMask) != ShareTypeDisk)
                {
                    continue; // принтер, IPC — не папка NAS
                }

                if (share.NetName is { Length: > 0 } name && !name.EndsWith('$'))
                {
                    shares.Add(name);
                }
            }

            // Sorted for display with the current culture. For example "backup", "Archive", "docs"
            // becomes "Archive", "backup", "docs".
            shares.Sort(StringComparer.CurrentCultureIgnoreCase);
            return shares;
        }
        finally
        {
            NetApiBufferFree(buffer);
        }
    }

    /// <summary>
    /// Полное имя «компьютер\имя» для повторного входа; имя компьютера берётся из адреса папки.
    /// <c>null</c>, когда менять нечего или имя не годится.
    /// </summary>
    public static string? QualifiedForServer(string remoteName, string username)
    {
        if (string.IsNullOrWhiteSpace(username) || username.Contains('\\') || username.Contains('@'))
        {
            return null;
        }

        // The first path segment is the server. For example "\\nas01\backup" with "admin" gives
        // "nas01\admin". Leading and trailing spaces are trimmed from the username only.
        var server = remoteName.TrimStart('\\', '/').Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault();
        return string.IsNullOrEmpty(server) ? null : $"{server}\\{username.Trim()}";
    }

    /// <summary>Turns a system error code into one a user can act on.</summary>
    public static StorageException Translate(int code, string shareRoot, string username)
    {
        var windowsMessage = Marshal.GetPInvokeErrorMessage(code).TrimEnd('.', ' ');
        var detail = $"Обращение к «{shareRoot}» через {Who(username)} вернуло " +
                     $"код {code}: {windowsMessage}";
        var noUsername = string.IsNullOrWhiteSpace(username);

        // Codes that reject the password, the access or the account.
        var wrongPassword = code is ErrorInvalidPassword or ErrorLogonFailure;
        var noAccess = code is ErrorAccessDenied or ErrorNetworkAccessDenied;
        var accountRejected = code is ErrorNoSuchLogonSession;

        // Checks run in order. Path and network codes are decided first because they say nothing
        // about the account, so a blank username never reaches the no-login message for them.
        if (code is ErrorBadNetPath or ErrorBadNetName or ErrorBadDevice or ErrorNoNetOrBadPath)
        {
            return new StorageException(
                ErrorCategory.Network,
                $"Не найден сервер или папка «{shareRoot}». Проверьте адрес и что сервер включён.",
                detail);
        }

        if (code is ErrorNoNetwork or ErrorUnreachable)
        {
            return new StorageException(
                ErrorCategory.Network,
                $"Нет связи с сервером папки «{shareRoot}». Проверьте сеть и что сервер включён.",
                detail);
        }

        if (code == ErrorSessionCredentialConflict)
        {
            // Windows допускает к одному серверу только одни учётные данные.
            return new StorageException(
                ErrorCategory.Configuration,
                "К серверу папки «" + shareRoot + "» уже подключено под другим логином. Укажите во всех " +
                "заданиях для этого сервера одного пользователя.",
                detail);
        }

        // This must come before the wrongPassword, noAccess and accountRejected branches, which
        // would otherwise quote an empty username in their message.
        if (noUsername && (wrongPassword || noAccess || accountRejected))
        {
            // Without a username none of the rejection codes can be about a named account.
            return new StorageException(
                ErrorCategory.Authentication,
                NoLoginMessage(shareRoot),
                detail);
        }

        if (wrongPassword)
        {
            return new StorageException(
                ErrorCategory.Authentication,
                $"Неверный логин или пароль пользователя «{username}» для папки «{shareRoot}». " +
                "Исправьте их в настройках хранилища.",
                detail);
        }

        if (noAccess)
        {
            return new StorageException(
                ErrorCategory.Authentication,
                $"Пользователю «{username}» нет доступа к папке «{shareRoot}». Проверьте на сервере " +
                "его права на эту папку и доступ по SMB.",
                detail);
        }

        if (accountRejected)
        {
            return new StorageException(
                ErrorCategory.Authentication,
                $"Сервер не принял вход пользователя «{username}» в папку «{shareRoot}». " +
                "Проверьте, что он включён на сервере и ему разрешён доступ по SMB.",
                detail);
        }

        // Any other code falls back to NotFound, with the system text kept in the detail.
        return new StorageException(
            ErrorCategory.Network,
            $"Папка «{shareRoot}» не открылась. Проверьте адрес, логин и пароль.",
            detail);
    }

    /// <summary>Сообщение для общей папки, к которой вход был отвергнут без назначения пользователя.</summary>
    public static string NoLoginMessage(string shareRoot) =>
        $"Сетевая папка {shareRoot} не открылась без логина. Укажите в хранилище пользователя и пароль NAS.";

    private static string Who(string username) =>
        string.IsNullOrWhiteSpace(username) ? "учётную запись службы" : $"пользователя «{username}»";

    // ---- Multiple UNC Provider -------------------------------------------------------------

    /// <summary>
    /// Общая папка в ответ на NetShareEnum при уровне 1 (SHARE_INFO_1).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShareInfo1
    {
        public string NetName;
        public uint Type;
        public string Remark;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NetResource
    {
        public int Scope;
        public int Type;
        public int DisplayType;
        public int Usage;
        public string? LocalName;
        public string RemoteName;
        public string? Comment;
        public string? Provider;
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2(ref NetResource netResource, string? password,
        string? username, int flags);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetCancelConnection2(string name, int flags, bool force);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetShareEnum(string serverName, int level, out IntPtr buffer,
        uint preferredMaxLength, out int entriesRead, out int totalEntries, IntPtr resumeHandle);

    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(IntPtr buffer);

    /// <summary>
    /// A reference-counted Windows network share connection. Opening the same share
    /// again only raises the count; the connection is dropped with the last of them.
    /// </summary>
    private sealed class Session : IAsyncDisposable
    {
        private readonly string _remoteName;
        private readonly ILogger _logger;
        private bool _disposed;

        private Session(string remoteName, ILogger logger)
        {
            _remoteName = remoteName;
            _logger = logger;
        }

        public static Session Open(string remoteName, ILogger logger)
        {
            lock (Users)
            {
                // The count is shared across all instances of the connector, because Users is
                // static.
                Users[remoteName] = Users.TryGetValue(remoteName, out var count) ? count + 1 : 1;
            }

            return new Session(remoteName, logger);
        }

        public ValueTask DisposeAsync()
        {
            if (_disposed)
            {
                return ValueTask.CompletedTask;
            }

            // The flag is set before the lock, so a second DisposeAsync on the same session never
            // decrements another holder's count.
            _disposed = true;
            lock (Users)
            {
                // A missing entry means the count was already cleared. Nothing is cancelled in
                // that case.
                if (!Users.TryGetValue(_remoteName, out var count))
                {
                    return ValueTask.CompletedTask;
                }

                if (count > 1)
                {
                    Users[_remoteName] = count - 1;
                    return ValueTask.CompletedTask;
                }

                Users.Remove(_remoteName);
                // The cancel call runs inside the lock, so a concurrent Open of the same share
                // cannot count itself onto a connection that is being removed. force is false, so
                // the call fails rather than close files still open on the share.
                var result = WNetCancelConnection2(_remoteName, 0, false);
                if (result != 0)
                {
                    _logger.LogDebug(
                        "Сетевая папка {Share} не отключена: код {Code} ({Message})",
                        _remoteName, result, Marshal.GetPInvokeErrorMessage(result));
                }
            }

            return ValueTask.CompletedTask;
        }
    }
}
