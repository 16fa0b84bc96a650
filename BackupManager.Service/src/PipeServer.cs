/*
 * Listens on a named pipe and serves each window connection with JSON-RPC on its own task until
 * the window disconnects or the service stops. The accept loop creates a fresh pipe instance for
 * every connection. Each connection gets its own AdminSession and ServiceSession around the shared
 * service, while the password throttle is shared by all of them. On Windows the pipe is created
 * with an explicit access list, and elsewhere with default settings. Administrator status is
 * decided by impersonating the client on Windows and by the client's user name elsewhere.
 */
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using BackupManager.Core.Ipc;
using BackupManager.Infrastructure.Ipc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;

namespace BackupManager.Service;

/// <summary>
/// Канал «BackupManager.Service» для окон программы: каждое подключение получает свою сессию
/// (<see cref="ServiceSession"/> поверх общей службы) и общий для всех ограничитель перебора паролей.
/// </summary>
public sealed class PipeServer(
    IBackupManagerService service,
    AdminPasswordThrottle throttle,
    TimeProvider timeProvider,
    ILoggerFactory loggerFactory) : BackgroundService
{
    public const string PipeName = "BackupManager.Service";

    private readonly ILogger<PipeServer> _logger = loggerFactory.CreateLogger<PipeServer>();
    /// <summary>
    /// Changed only through Interlocked and read through Volatile, because connections start and
    /// end on different tasks.
    /// </summary>
    private int _connected;

    /// <summary>Сколько окон подключено сейчас: установщик обновления ждёт, пока они закроются.</summary>
    public int ConnectedWindows => Volatile.Read(ref _connected);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Канал {Pipe} открыт для подключений", PipeName);
        while (!stoppingToken.IsCancellationRequested)
        {
            // A new server instance on every loop, so one pipe waits for the next window while
            // earlier ones are still being served.
            var pipe = CreatePipe();
            try
            {
                await pipe.WaitForConnectionAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // A stop request while waiting disposes the unused pipe and ends the loop.
                await pipe.DisposeAsync();
                break;
            }
            catch (IOException ex)
            {
                // A failed accept is logged and retried with a fresh pipe; the loop keeps running.
                _logger.LogWarning("Сбой ожидания подключения к каналу: {Message}", ex.Message);
                await pipe.DisposeAsync();
                continue;
            }

            // Not awaited, so the next pipe is created at once; ServeAsync catches its own errors.
            _ = ServeAsync(pipe, stoppingToken);
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken stoppingToken)
    {
        // Incremented before anything can fail and decremented in finally, so the count stays
        // balanced.
        Interlocked.Increment(ref _connected);
        try
        {
            await using (pipe)
            {
                // The admin check is passed as a delegate bound to this pipe rather than as a
                // value computed now.
                var session = new AdminSession(() => IsOsAdministrator(pipe), timeProvider);
                var target = new ServiceSession(service, session, throttle, loggerFactory.CreateLogger<ServiceSession>());
                // Messages are framed with headers, serialized with System.Text.Json, and read
                // from and written to the same pipe.
                using var rpc = new JsonRpc(new HeaderDelimitedMessageHandler(pipe, pipe, new SystemTextJsonFormatter()));
                // Only the IBackupManagerService methods of the session are exposed to the client.
                rpc.AddLocalRpcTarget<IBackupManagerService>(target, null);
                rpc.StartListening();
                // Waits until the RPC connection completes or shutdown cancels the wait. The rpc
                // object and then the pipe are disposed on the way out.
                await rpc.Completion.WaitAsync(stoppingToken);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException)
        {
            // Окно закрылось или служба останавливается — соединение просто завершается.
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Соединение с окном завершилось ошибкой");
        }
        finally
        {
            Interlocked.Decrement(ref _connected);
        }
    }

    private static NamedPipeServerStream CreatePipe()
    {
        if (OperatingSystem.IsWindows())
            return CreateWindowsPipe();
        return new NamedPipeServerStream(PipeName, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    }

    /// <summary>
    /// Владелец канала — «Администраторы» (окно проверяет это до подключения), подключаться могут все
    /// вошедшие пользователи: читать состояние можно без прав администратора.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static NamedPipeServerStream CreateWindowsPipe()
    {
        var security = new PipeSecurity();
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        security.SetOwner(administrators);
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(administrators, PipeAccessRights.FullControl, AccessControlType.Allow));
        // Authenticated users get read and write but not full control, so they can connect but
        // cannot change the pipe's security.
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        // Zero in-buffer and out-buffer sizes leave the buffer sizing to the system.
        return NamedPipeServerStreamAcl.Create(PipeName, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
            0, 0, security);
    }

    /// <summary>
    /// Администратор ОС: на Windows — токен клиента в роли «Администраторы», в других системах — клиент root.
    /// </summary>
    private static bool IsOsAdministrator(NamedPipeServerStream pipe)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                var administrator = false;
                // Runs under the client's identity, so WindowsIdentity.GetCurrent returns the
                // client's token, not the service's.
                pipe.RunAsClient(() => administrator =
                    new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator));
                return administrator;
            }

            // Outside Windows, only a client whose user name is root counts as an administrator.
            return pipe.GetImpersonationUserName() == "root";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // A check that fails with one of these errors counts as not an administrator.
            return false;
        }
    }
}
