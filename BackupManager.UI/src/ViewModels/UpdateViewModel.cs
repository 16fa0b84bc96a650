/*
 * Mirrors the service's update state. RefreshAsync, CheckAsync and InstallAsync each fetch an
 * UpdateInfo from the service and hand it to Apply. Apply stores it for the banner properties and
 * raises events: InstallerStarting when the phase first turns to Installing, and PromptRequested
 * when an installable version is available that was not answered before or whose "Позже" delay has
 * passed. The window answers a prompt through MarkPrompted. A null reply from the service leaves
 * the current state unchanged.
 */
using BackupManager.Core.Updates;
using BackupManager.UI.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BackupManager.UI.ViewModels;

/// <summary>Обновления программы: состояние у службы, плашка, предложение установить и установка.</summary>
public sealed partial class UpdateViewModel(ServiceConnection connection, IDialogService dialogs) : ObservableObject
{
    /// <summary>Отложенное «Позже» спрашивает снова через сутки.</summary>
    private static readonly TimeSpan RemindInterval = TimeSpan.FromDays(1);

    /// <summary>
    /// Null until the first answer, so the first available version always triggers a prompt.
    /// </summary>
    private string? _promptedVersion;
    /// <summary>
    /// Defaults to DateTimeOffset.MinValue, so the time condition in Apply holds until MarkPrompted
    /// sets it.
    /// </summary>
    private DateTimeOffset _remindAfter;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowBanner), nameof(InProgress), nameof(BannerText))]
    private UpdateInfo? _info;

    /// <summary>Версия, которую окно предлагает установить; <c>null</c> — предлагать нечего.</summary>
    public string? PendingPromptVersion { get; private set; }

    public event EventHandler? PromptRequested;

    /// <summary>Служба запускает установщик: окну пора закрыться.</summary>
    public event EventHandler? InstallerStarting;

    /// <summary>
    /// True for every phase except Idle, including Available and Failed.
    /// </summary>
    public bool ShowBanner => Info is { Phase: not UpdatePhase.Idle };

    public bool InProgress => Info?.Phase is UpdatePhase.Scheduled or UpdatePhase.Downloading or UpdatePhase.Installing;

    /// <summary>
    /// Arms are tried in order. Example: Downloading, no message, 50 of 200 bytes gives
    /// "Скачивается обновление 25%" (integer division, so 199 of 200 shows 99%). An unknown or zero
    /// total falls through to the message or the generic text.
    /// </summary>
    public string BannerText => Info switch
    {
        null => string.Empty,
        { Phase: UpdatePhase.Available } i => $"Доступна новая версия {i.AvailableVersion} (установлена {i.CurrentVersion}).",
        { Phase: UpdatePhase.Downloading, DownloadedBytes: { } done, TotalBytes: { } total } i when total > 0 =>
            $"{i.Message ?? "Скачивается обновление"} {done * 100 / total}%",
        { Message: { } message } => message,
        { Phase: UpdatePhase.Failed } => "Обновление не установлено.",
        _ => "Идёт обновление программы…",
    };

    public string PromptText => Info is null ? string.Empty :
        $"Доступна новая версия {Info.AvailableVersion}, сейчас установлена {Info.CurrentVersion}.\n\n" +
        "Во время установки служба ненадолго остановится, окно программы закроется и откроется снова само.";

    public async Task RefreshAsync()
    {
        var info = await connection.TryInvokeAsync(static (client, token) => client.GetUpdateAsync(token));
        if (info is not null) Apply(info);
    }

    /// <summary>Запоминает ответ на предложение: «Позже» спросит снова через сутки, «Установить» — больше не спросит.</summary>
    public void MarkPrompted(string version, bool remindLater)
    {
        _promptedVersion = version;
        // MaxValue means an "Установить" answer never prompts again for that version; a different
        // version still prompts, because the version check in Apply differs.
        _remindAfter = remindLater ? DateTimeOffset.UtcNow + RemindInterval : DateTimeOffset.MaxValue;
        PendingPromptVersion = null;
    }

    public Task InstallFromPromptAsync() => InstallAsync();

    [RelayCommand]
    private async Task CheckAsync()
    {
        var info = await connection.TryInvokeAsync(static (client, token) => client.CheckForUpdateAsync(token));
        if (info is null) return;
        Apply(info);
        // A check error is shown as a warning. Otherwise a message appears only when nothing new
        // was found, since an Available result already raises a prompt through Apply.
        if (info.LastCheckError is { } error) dialogs.ShowWarning(error, "Обновление");
        else if (info.Phase != UpdatePhase.Available) dialogs.ShowInformation($"Установлена последняя версия {info.CurrentVersion}.", "Обновление");
    }

    [RelayCommand]
    private async Task InstallAsync()
    {
        // Only a known CanInstall of false is refused locally; with no Info yet the request still
        // goes to the service.
        if (Info is { CanInstall: false } current)
        {
            dialogs.ShowWarning(current.CannotInstallReason ?? "Обновление здесь не устанавливается.", "Обновление");
            return;
        }
        var info = await connection.TryInvokeAsync(static (client, token) => client.InstallUpdateAsync(token));
        if (info is not null) Apply(info);
    }

    private void Apply(UpdateInfo info)
    {
        // Read before Info is replaced, so repeated Installing replies from polling raise
        // InstallerStarting only once.
        var wasInstalling = Info?.Phase == UpdatePhase.Installing;
        Info = info;
        // Returning here skips the prompt check while the installer is starting.
        if (info.Phase == UpdatePhase.Installing && !wasInstalling)
        {
            InstallerStarting?.Invoke(this, EventArgs.Empty);
            return;
        }
        if (info is { Phase: UpdatePhase.Available, CanInstall: true, AvailableVersion: { } version }
            && (version != _promptedVersion || DateTimeOffset.UtcNow >= _remindAfter))
        {
            PendingPromptVersion = version;
            PromptRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
