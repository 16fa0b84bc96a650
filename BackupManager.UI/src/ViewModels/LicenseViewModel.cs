/*
 * Serves the license page: it keeps one LicenseInfo snapshot from the service, and every displayed
 * property is computed from that snapshot when read. RefreshAsync, CheckOnlineAsync and
 * ApplyKeyAsync replace Info with what the service returns through
 * ServiceConnection.TryInvokeAsync, and a null result there means the service gave no answer.
 * KeyText, KeyMessage and KeyAccepted form a separate feedback line: loading a file only fills
 * KeyText, and applying it asks for admin rights before the service call. IsBusy covers only the
 * service calls of the two online commands and is cleared in finally.
 */
using System;
using System.Threading.Tasks;
using BackupManager.Core;
using BackupManager.Core.Licensing;
using BackupManager.UI.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BackupManager.UI.ViewModels;

/// <summary>
/// Лицензия: какая, до какого срока, что будет дальше, где взять ключ, и ключ.
/// Кнопка «Проверить онлайн» показывается, пока лицензия не получена от центра.
/// </summary>
public sealed partial class LicenseViewModel : ObservableObject
{
    /// <summary>
    /// A fixed culture is used so the date text does not depend on the current thread's culture.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Russian = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

    private readonly ServiceConnection _connection;
    private readonly IDialogService _dialogs;

    /// <remarks>
    /// Все, от кого читает вид, перечислены в NotifyPropertyChangedForAttribute: иначе нотификация
    /// не срабатывает и статус показывается по уже устаревшему сообщению.
    /// </remarks>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasInfo), nameof(ShowBanner), nameof(IsCritical), nameof(IsHealthy),
        nameof(Headline), nameof(BannerText), nameof(Advice), nameof(HasAdvice), nameof(Problem), nameof(HasProblem),
        nameof(HasDetails), nameof(SourceText), nameof(UntilText), nameof(ModulesText), nameof(MachineCode), nameof(MachineCodeKindText),
        nameof(FromCenter), nameof(ShowCheckOnline), nameof(FromOwnKey), nameof(CenterLicenseText), nameof(ComputerText),
        nameof(IsLocked), nameof(IsFreeEdition), nameof(OnlineMessage), nameof(HasOnlineMessage), nameof(UpdatesText), nameof(HasUpdates),
        nameof(BuyText), nameof(ShowBuy), nameof(ShowTrialSite))]
    private LicenseInfo? _info;

    /// <remarks>
    /// Вместе с KeyMessage оповещается и HasKeyMessage: иначе видимость сообщения не обновлялась бы.
    /// </remarks>
    [NotifyPropertyChangedFor(nameof(HasKeyMessage))]
    [ObservableProperty] private string? _keyMessage;
    /// <summary>
    /// Marks the current KeyMessage as a good outcome, so it is set true by copying the code and by
    /// loading a file, not only when the service accepts a key.
    /// </summary>
    [ObservableProperty] private bool _keyAccepted;
    /// <summary>
    /// Set only around the service call in CheckOnlineAsync and ApplyKeyAsync; the admin check in
    /// each runs before it is raised.
    /// </summary>
    [ObservableProperty] private bool _isBusy;

    /// <remarks>
    /// По умолчанию поле ручного ввода ключа свёрнуто.
    /// </remarks>
    [ObservableProperty] private bool _manualKeyOpen;

    [ObservableProperty] private string _keyText = string.Empty;

    public LicenseViewModel(ServiceConnection connection, IDialogService dialogs)
    {
        _connection = connection;
        _dialogs = dialogs;
    }

    public bool HasInfo => Info is not null;

    public bool ShowBanner => Info?.NeedsAttention == true;

    /// <summary>
    /// A free edition is never critical, even in the Critical state; a null Info is not critical
    /// either.
    /// </summary>
    public bool IsCritical => Info is { State: LicenseState.Critical, IsFreeEdition: false };

    /// <summary>Бесплатный выпуск: он не запирает окно и не считается критичным.</summary>
    public bool IsFreeEdition => Info?.IsFreeEdition == true;

    public string? OnlineMessage => Info?.OnlineMessage;

    public bool HasOnlineMessage => !string.IsNullOrWhiteSpace(Info?.OnlineMessage);

    public string UpdatesText => Info?.UpdatesUntilUtc is { } u ? Date(u) : string.Empty;
    public bool HasUpdates => Info?.UpdatesUntilUtc is not null;

    /// <summary>
    /// The arms are tried in order, so early access wins over the trial and renewal cases; a null
    /// Info falls through to the last arm.
    /// </summary>
    public string BuyText => Info switch
    {
        { IsEarlyAccess: true } => "Сайт DralaRex",
        { CanBackup: true, IsTrial: false } => "Продлить на сайте",
        _ => "Купить лицензию",
    };

    /// <summary>Только лицензия с сайта: под центр ключ не покупают, срок ведёт сам центр.</summary>
    public bool ShowBuy => !FromCenter;

    /// <summary>
    /// Uses the same condition as includeTrial in CheckOnlineAsync: a free edition with no machine
    /// key.
    /// </summary>
    public bool ShowTrialSite => Info is { IsFreeEdition: true, HasMachineKey: false };

    /// <summary>
    /// Problem must be exactly null, so any Problem text, even blank, makes the license count as
    /// not healthy.
    /// </summary>
    public bool IsHealthy => Info is { State: LicenseState.Active, Problem: null };

    public string Headline => Info?.Headline ?? "Служба ещё не ответила, что с лицензией.";

    /// <summary>
    /// The problem text is preferred; without it the headline is shown, and an empty string when
    /// there is no Info.
    /// </summary>
    public string BannerText => Info?.Problem ?? Info?.Headline ?? string.Empty;

    public string? Advice => Info?.Advice;

    public bool HasAdvice => !string.IsNullOrWhiteSpace(Info?.Advice);

    public string? Problem => Info?.Problem;

    public bool HasProblem => !string.IsNullOrWhiteSpace(Info?.Problem);

    public bool HasDetails => Info?.Company is not null;

    public bool HasKeyMessage => !string.IsNullOrWhiteSpace(KeyMessage);

    /// <summary>
    /// Info! is sound here because Source can only be non-null when Info is non-null; early access
    /// is checked before the trial.
    /// </summary>
    public string SourceText => Info?.Source switch
    {
        LicenseSource.Center => $"центр отчётов, код центра {Info!.CenterCode}",
        LicenseSource.LocalKey => Info!.IsEarlyAccess ? "ключ раннего доступа этого компьютера" : Info.IsTrial ? "пробный ключ этого компьютера" : "ключ этого компьютера",
        _ => "нет",
    };

    public bool FromCenter => Info?.Source == LicenseSource.Center;

    /// <summary>Показывать «Проверить онлайн» только когда лицензия не от центра.</summary>
    public bool ShowCheckOnline => !FromCenter;

    [RelayCommand]
    private void ToggleManualKey() => ManualKeyOpen = !ManualKeyOpen;

    public bool FromOwnKey => Info?.Source == LicenseSource.LocalKey;

    /// <summary>
    /// Inside the first branch Info is known to be non-null because the pattern matched; a missing
    /// center expiry is shown as perpetual.
    /// </summary>
    public string CenterLicenseText => Info?.CenterLicenseExpiresAtUtc is { } c
        ? $"до {Date(c)}" + (Info.IsEarlyAccess ? ", ранний доступ" : Info.IsTrial ? ", пробная" : string.Empty)
        : "бессрочная";

    /// <summary>
    /// LimitedByGrant with no ExpiresAtUtc does not match the first branch and falls to the
    /// CanBackup check.
    /// </summary>
    public string ComputerText => Info is { LimitedByGrant: true } and { ExpiresAtUtc: { } until }
        ? $"центр не продлевает разрешение — работать до {Date(until)}"
        : Info?.CanBackup == true ? "подключён к центру, разрешение продлевается само" : "центр не выдал разрешение";

    /// <summary>
    /// A null expiry means no end date and is shown as "indefinitely".
    /// </summary>
    public string UntilText => Info?.ExpiresAtUtc is { } e ? Date(e) : "бессрочно";

    [RelayCommand]
    private void Buy() => _dialogs.OpenUrl(DralaRexSite.BuyFor(Info?.MachineCode, SiteProduct.Dralarex));

    [RelayCommand]
    private void OpenTrialSite() => _dialogs.OpenUrl(DralaRexSite.SafeTrialUrl(Info?.TrialConfirmUrl, Info?.MachineCode, SiteProduct.Dralarex));

    [RelayCommand]
    private void OpenGuide() => _dialogs.OpenUrl("https://backupper.example/guide");

    [RelayCommand]
    private void OpenSite() => _dialogs.OpenUrl("https://backupper.example");

    [RelayCommand]
    private void OpenContacts() => _dialogs.OpenUrl("https://backupper.example/contacts");

    /// <summary>
    /// The &amp;&amp; short-circuits, so elevation is asked for only in the free-edition,
    /// no-machine-key case; if it is refused, the check still runs without the trial.
    /// </summary>
    [RelayCommand]
    private async Task CheckOnlineAsync()
    {
        // Пробную лицензию бесплатного выпуска без ключа компьютера проверяем только с правами администратора.
        var includeTrial = Info is { IsFreeEdition: true } and { HasMachineKey: false }
            && await _connection.EnsureAdminAsync();

        IsBusy = true;
        try
        {
            var result = await _connection.TryInvokeAsync((c, token) => c.CheckLicenseOnlineAsync(includeTrial, token));
            // With no answer, Info is left as it was and only the message changes.
            if (result is null)
            {
                KeyAccepted = false;
                KeyMessage = "Служба не ответила — проверка на сайте не выполнена.";
                return;
            }

            Info = result.License;
            // The outcome counts as good even when the service rejected the check, as long as the
            // returned license still allows backup.
            KeyAccepted = result.Accepted || result.License.CanBackup;
            KeyMessage = result.Message;
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// A null module set is passed on as LicenseModules.None, so Describe always receives a value.
    /// </summary>
    public string ModulesText => LicensePolicy.Describe(Info?.Modules ?? LicenseModules.None);

    /// <summary>
    /// A dash is shown until the service has answered.
    /// </summary>
    public string MachineCode => Info?.MachineCode ?? "—";

    /// <summary>Сообщение под кодом: собран из надёжных деталей или по запасу.</summary>
    public string MachineCodeKindText => Info?.MachineCodeKind switch
    {
        HardwareCodeKind.Hardware => "Код железа: собран из номеров материнской платы, диска и процессора — переустановка Windows его не меняет.",
        HardwareCodeKind.Installation => "Код установки: у компьютера меньше двух настоящих номеров железа (дешёвая плата или виртуальная машина). После переустановки Windows код сменится — пришлите новый в DralaRex.",
        _ => string.Empty,
    };

    /// <remarks>
    /// Заперто, когда лицензия не разрешает резервное копирование и это не бесплатный выпуск.
    /// </remarks>
    public bool IsLocked => Info is { } i && !i.CanBackup && !i.IsFreeEdition;

    /// <summary>
    /// The value is converted to local time first, so near midnight the date can differ from the
    /// UTC date: 23:30 UTC on 31.12 shows as 01.01 at UTC+3.
    /// </summary>
    private static string Date(DateTimeOffset value) => value.ToLocalTime().ToString("dd.MM.yyyy", Russian);

    /// <summary>
    /// If the call fails, the last Info is kept rather than cleared, so the page goes on showing
    /// the previous state.
    /// </summary>
    public async Task RefreshAsync()
    {
        var license = await _connection.TryInvokeAsync((c, token) => c.GetLicenseAsync(token));
        if (license is not null)
        {
            Info = license;
        }
    }

    [RelayCommand]
    private void CopyMachineCode()
    {
        // Without Info there is no code to copy, and the message is left untouched.
        if (Info is not { } license)
        {
            return;
        }

        _dialogs.CopyToClipboard(license.MachineCode);
        KeyAccepted = true;
        KeyMessage = $"Код {license.MachineCode} скопирован — отправьте его в DralaRex.";
    }

    /// <remarks>Ключ из файла только кладётся в поле; применяет его служба по «Применить ключ».</remarks>
    [RelayCommand]
    private async Task LoadKeyFileAsync()
    {
        // The filter is made of pairs of display text and pattern, separated by '|'.
        const string filter = "Ключ лицензии (*.lic)|*.lic|Текст (*.txt)|*.txt|Все файлы|*.*";
        var path = _dialogs.PickFileToOpen("Файл ключа от DralaRex", filter, null);
        // A cancelled dialog changes neither the field nor the message.
        if (path is null)
        {
            return;
        }

        var name = System.IO.Path.GetFileName(path);
        string key;
        try
        {
            // FileShare.ReadWrite lets the file be read even while another process has it open for
            // writing.
            await using var stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite, 4096, useAsync: true);
            key = await LicenseKeyFile.ReadAsync(stream, name);
        }
        catch (System.IO.InvalidDataException ex)
        {
            // The exception's own message is shown as it is; other exception types are not caught
            // here and propagate.
            KeyAccepted = false;
            KeyMessage = ex.Message;
            return;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            KeyAccepted = false;
            KeyMessage = $"Не удалось прочитать файл «{path}»: {ex.Message}";
            return;
        }

        // Whitespace and line breaks around the key are removed before it is placed in the field.
        KeyText = key.Trim();
        KeyAccepted = true;
        KeyMessage = $"Ключ из файла «{name}» — в поле. Нажмите «Применить ключ».";
    }

    [RelayCommand]
    private async Task ApplyKeyAsync()
    {
        // A blank key is rejected locally, without asking for admin rights or contacting the
        // service.
        if (string.IsNullOrWhiteSpace(KeyText))
        {
            KeyAccepted = false;
            KeyMessage = "Вставьте ключ, присланный DralaRex.";
            return;
        }

        // If elevation is refused, the method returns without changing the message, so the
        // previous message stays visible.
        if (!await _connection.EnsureAdminAsync())
        {
            return;
        }

        IsBusy = true;
        try
        {
            // The key is copied to a local before the call, so the request carries the text as it
            // was when the button was pressed, even if the field is edited during the await.
            var key = KeyText;
            var result = await _connection.TryInvokeAsync((c, token) => c.SetLicenseKeyAsync(key, token));
            if (result is null)
            {
                KeyAccepted = false;
                KeyMessage = "Ключ не применён: служба не ответила или вход администратора отменён.";
                return;
            }

            Info = result.License;
            KeyAccepted = result.Accepted;
            KeyMessage = result.Message;

            if (result.Accepted)
            {
                // The field is cleared only on acceptance, so a rejected key stays in place for
                // correction.
                KeyText = string.Empty;
            }
        }
        finally { IsBusy = false; }
    }
}
