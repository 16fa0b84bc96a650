/*
 * Starts the control window for the backup service or, when launched with the reset argument, a
 * separate password-reset flow. On a normal start it enforces a single running copy and registers
 * global UI hooks. It then sets up a daily rolling log file and builds the service client and
 * connection, with an admin-login prompt wired in. Next it creates the main view model, window and
 * tray icon, and listens for show requests from later launches. On exit it releases these in
 * reverse order, bounding the wait on the service connection so shutdown cannot hang.
 */
using System.IO;
using System.Windows;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Extensions.Logging;
using BackupManager.Infrastructure.Configuration;
using BackupManager.Infrastructure.Ipc;
using BackupManager.UI.Services;
using BackupManager.UI.ViewModels;
using BackupManager.UI.Views;

namespace BackupManager.UI;

/// <summary>Точка входа окна управления. Само копирование выполняет служба — окно только отображает и управляет.</summary>
public partial class App : System.Windows.Application
{
    /// <summary>
    /// These are filled in OnStartup and released in OnExit. They stay null on the paths that
    /// return early, which is why OnExit disposes them with null checks; the reset path sets only
    /// _connection.
    /// </summary>
    private ILoggerFactory? _loggerFactory;
    private ServiceConnection? _connection;
    private TrayIcon? _trayIcon;
    private SingleInstance? _instance;

    /// <summary>Запуск с этим ключом не открывает окно управления, а сбрасывает пароль администратора.</summary>
    public const string ResetPasswordArgument = "--reset-password";

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        // The base handler runs first.
        base.OnStartup(e);

        // Сброс пароля идёт отдельным путём и раньше всего остального.
        if (e.Args.Contains(ResetPasswordArgument, StringComparer.OrdinalIgnoreCase))
        {
            // This branch returns before the single-instance check, so a reset window can open
            // even while a control window is already running. The elevated restart passes only
            // this argument and lands here again.
            StartPasswordReset();
            return;
        }

        // Окно управления открывается в единственном экземпляре: если копия уже работает,
        // просим её показать окно и завершаемся.
        _instance = SingleInstance.TryAcquire();
        if (_instance == null)
        {
            // The running copy is asked to show its window, and this process then ends without
            // creating any window of its own.
            SingleInstance.RequestShow();
            Shutdown();
            return;
        }

        // These hooks are registered before any window exists, so they apply to every window
        // created later.
        DarkTitleBar.EnableForAllWindows();
        // The last argument, handledEventsToo = true, makes OnButtonClicked run even when a
        // button's own handler has already marked Click as handled.
        EventManager.RegisterClassHandler(typeof(System.Windows.Controls.Primitives.ButtonBase),
            System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(OnButtonClicked), true);
        WheelPassThrough.Register();

        var paths = new AppPaths();
        // The rolling interval adds the date to the file name. Each file is capped at 32 × 1024 ×
        // 1024 = 33,554,432 bytes, a new file starts when the cap is reached, and 14 files are
        // kept.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(Path.Combine(paths.LogsDirectory, "окно-.log"), outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 32L * 1024 * 1024, rollingInterval: RollingInterval.Day, rollOnFileSizeLimit: true, retainedFileCountLimit: 14)
            .CreateLogger();
        // The factory adapts Serilog to Microsoft.Extensions.Logging, so the client, connection
        // and view model all write to the same file.
        _loggerFactory = new SerilogLoggerFactory(Log.Logger);
        Motion.Current.Initialize();

        // This handler is subscribed only after the logger exists, so it can log.
        DispatcherUnhandledException += OnDispatcherUnhandledException;

        var client = new BackupManagerServiceClient(_loggerFactory.CreateLogger<BackupManagerServiceClient>());
        _connection = new ServiceConnection(client, _loggerFactory.CreateLogger<ServiceConnection>());

        var connection = _connection;
        // The delegate captures the local copy. AdminLoginWindow.Prompt is a synchronous modal
        // dialog, so its result is wrapped in an already completed task.
        connection.AdminLogin = () => Task.FromResult(AdminLoginWindow.Prompt(connection));

        var viewModel = new MainViewModel(_connection, new DialogService(), _loggerFactory);
        var window = new MainWindow { DataContext = viewModel };
        MainWindow = window;

        _trayIcon = new TrayIcon(window, viewModel);
        var trayIcon = _trayIcon;
        // A show request is marshalled onto the UI dispatcher, because the window may be touched
        // only from that thread.
        _instance.ListenForShowRequests(() => Dispatcher.InvokeAsync(trayIcon.ShowWindow));

        window.Show();
        // Initialization is not awaited, so startup finishes and the window stays responsive while
        // it runs.
        _ = viewModel.InitializeAsync();
    }

    /// <summary>
    /// Сброс пароля. Без прав администратора Windows процесс перезапускается с повышением прав
    /// и текущий экземпляр закрывается; с правами открывается окно сброса.
    /// </summary>
    private void StartPasswordReset()
    {
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        var principal = new System.Security.Principal.WindowsPrincipal(identity);

        // Only an elevated process opens the reset window; any other process relaunches itself.
        if (!principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator))
        {
            try
            {
                // The "runas" verb works only with UseShellExecute and brings up the UAC prompt.
                // If the user declines, a Win32Exception is raised and an explanation is shown.
                // Either way, this non-elevated copy then shuts down.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = Environment.ProcessPath!,
                    Arguments = ResetPasswordArgument,
                    UseShellExecute = true,
                    Verb = "runas",
                });
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                System.Windows.MessageBox.Show(
                    $"Сбросить пароль может только администратор Windows этого компьютера ({ex.Message}).\n\n" +
                    "Без него — «Настройки → Администратор → Забыли пароль?»: код восстановления " +
                    "или ключ сброса от DralaRex.",
                    "MilaNor", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }

            Shutdown();
            return;
        }

        DarkTitleBar.EnableForAllWindows();

        // The loggers are null loggers because this path never configures the log file.
        var connection = new ServiceConnection(
            new BackupManagerServiceClient(Microsoft.Extensions.Logging.Abstractions.NullLogger<BackupManagerServiceClient>.Instance),
            Microsoft.Extensions.Logging.Abstractions.NullLogger<ServiceConnection>.Instance);
        _connection = connection;

        var window = new PasswordResetWindow(connection);
        MainWindow = window;
        // Приложение завершается только явным вызовом Shutdown.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // Closing the reset window is the explicit shutdown that ShutdownMode waits for.
        window.Closed += (_, _) => Shutdown();
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The tray icon and instance lock go first; the logger is flushed last, so the timeout
        // warning below is still written.
        _trayIcon?.Dispose();
        _instance?.Dispose();
        if (_connection is not null)
        {
            // Закрытия связи со службой ждём не дольше 5 секунд, чтобы выход не зависал.
            var disposal = Task.Run(async () => await _connection.DisposeAsync());
            // On timeout, disposal keeps running in the background while the exit goes on.
            if (!disposal.Wait(TimeSpan.FromSeconds(5)))
                Log.Warning("Связь со службой не закрылась за 5 секунд, выход продолжается");
        }
        _loggerFactory?.Dispose();
        Log.CloseAndFlush();
        base.OnExit(e);
    }

    /// <summary>
    /// После щелчка мышью или пером снимает клавиатурный фокус с нажатой кнопки.
    /// </summary>
    private static void OnButtonClicked(object sender, System.Windows.RoutedEventArgs e)
    {
        // The most recent input device tells a mouse or stylus click apart from a Space or Enter
        // press. After keyboard activation the focus stays, so keyboard navigation is not lost.
        var source = System.Windows.Input.InputManager.Current.MostRecentInputDevice;
        if (sender is System.Windows.Controls.Primitives.ButtonBase button
            && button.IsKeyboardFocused
            && source is System.Windows.Input.MouseDevice or System.Windows.Input.StylusDevice)
        {
            System.Windows.Input.Keyboard.ClearFocus();
        }
    }

    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error(e.Exception, "Необработанная ошибка в графическом интерфейсе");
        System.Windows.MessageBox.Show(
            "Произошла непредвиденная ошибка:\n\n" + e.Exception.Message + "\n\nПодробности записаны в журнал. Служба резервного копирования продолжает работать.",
            "MilaNor", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        // Marking the exception handled keeps the window process alive instead of letting it
        // terminate.
        e.Handled = true;
    }
}
