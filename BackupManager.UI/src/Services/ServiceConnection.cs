using System.IO;
using System.Windows.Threading;
using BackupManager.Infrastructure.Ipc;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;

namespace BackupManager.UI.Services;

/// <summary>
/// Связь окна со службой поверх <see cref="BackupManagerServiceClient"/>: подключение с ограничением
/// по времени, вход администратора по требованию службы и вызовы, которые не роняют окно,
/// когда служба недоступна.
/// </summary>
public sealed class ServiceConnection : IAsyncDisposable
{
    /// <summary>Код отказа службы «нужны права администратора».</summary>
    private const int AdminRequiredCode = -32010;

    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);

    private readonly BackupManagerServiceClient _client;
    private readonly ILogger<ServiceConnection> _logger;
    private readonly Dispatcher? _dispatcher = System.Windows.Application.Current?.Dispatcher;
    private bool _awaitingAdmin;

    public ServiceConnection(BackupManagerServiceClient client, ILogger<ServiceConnection> logger)
    {
        _client = client;
        _logger = logger;
        // Клиент сообщает о разрыве из потока JsonRpc — окну событие передаётся в его поток.
        _client.StateChanged += (_, _) => RaiseStateChanged();
    }

    /// <summary>Вход администратора программы; <c>true</c> — вход выполнен.</summary>
    public Func<Task<bool>>? AdminLogin { get; set; }

    public ServiceConnectionState State => _awaitingAdmin ? ServiceConnectionState.RequiresElevation : _client.State;

    public string? UnavailableReason => _client.UnavailableReason;

    public event EventHandler<ServiceConnectionState>? StateChanged;

    /// <summary>Непредвиденная ошибка вызова, которую окно показывает пользователю.</summary>
    public event EventHandler<Exception>? OperationFailed;

    public Task ConnectAsync() => _client.ConnectAsync(ConnectTimeout, CancellationToken.None);

    /// <summary>Есть ли права администратора; если нет — просит войти.</summary>
    public async Task<bool> EnsureAdminAsync()
    {
        var access = await TryInvokeAsync(static (client, token) => client.GetAccessAsync(token));
        if (access is null) return false;
        return access.IsAdministrator || await LoginAsync();
    }

    /// <summary>Результат вызова или <c>default</c>, если служба недоступна или вход отменён.
    /// Отказ службы по существу (<see cref="RemoteInvocationException"/>) доходит до вызывающего.</summary>
    public async Task<T?> TryInvokeAsync<T>(Func<BackupManagerServiceClient, CancellationToken, Task<T>> call,
        CancellationToken cancellationToken = default)
    {
        T? result = default;
        return await InvokeAsync(async () => result = await call(_client, cancellationToken)) ? result : default;
    }

    /// <summary><c>true</c>, если вызов выполнен.</summary>
    public Task<bool> TryInvokeAsync(Func<BackupManagerServiceClient, CancellationToken, Task> call,
        CancellationToken cancellationToken = default)
        => InvokeAsync(() => call(_client, cancellationToken));

    private async Task<bool> InvokeAsync(Func<Task> call)
    {
        // Связь могла оборваться между опросами — сначала подключаемся заново.
        if (_client.State != ServiceConnectionState.Connected
            && !await _client.ConnectAsync(ConnectTimeout, CancellationToken.None))
            return false;

        // Отказ «нужен администратор» — вход и одна повторная попытка.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                await call();
                _awaitingAdmin = false;
                return true;
            }
            catch (RemoteInvocationException ex) when (ex.ErrorCode == AdminRequiredCode)
            {
                // Отказ в правах — ожидаемый исход: вызывающий не показывает поверх входа ещё одно предупреждение.
                _awaitingAdmin = true;
                if (attempt > 0 || !await LoginAsync()) return false;
            }
            catch (RemoteInvocationException)
            {
                throw;
            }
            catch (Exception ex) when (ex is InvalidOperationException or ConnectionLostException
                or IOException or ObjectDisposedException or OperationCanceledException)
            {
                _logger.LogWarning("Вызов службы не выполнен: {Message}", ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Вызов службы завершился ошибкой");
                OperationFailed?.Invoke(this, ex);
                return false;
            }
        }
    }

    private async Task<bool> LoginAsync()
    {
        _awaitingAdmin = true;
        if (AdminLogin is null || !await AdminLogin()) return false;
        _awaitingAdmin = false;
        return true;
    }

    private void RaiseStateChanged()
    {
        if (_dispatcher is null || _dispatcher.CheckAccess()) StateChanged?.Invoke(this, State);
        else _dispatcher.BeginInvoke(() => StateChanged?.Invoke(this, State));
    }

    public ValueTask DisposeAsync() => _client.DisposeAsync();
}
