/*
 * Edits one backup storage target in the UI. The constructor copies a StorageTarget into
 * observable fields, the user changes them through bindings and commands, and TryBuild turns them
 * back into a checked StorageTarget made from the original record with `with`. Flags and labels
 * that depend on the storage kind are computed on read, so the change handlers raise notifications
 * for them by name. TryPrepareAsync is the shared gate: it runs TryBuild, then
 * TrySavePasswordAsync, which sends any typed password or key text to the service under the
 * original secret id. The trust commands and the remote folder picker call TryPrepareAsync first,
 * then query the service and write back what the user confirms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BackupManager.Core.Ipc;
using BackupManager.Core.Licensing;
using BackupManager.Core.Model;
using BackupManager.Core.Security;
using BackupManager.Infrastructure.Storage;
using BackupManager.UI.Services;
using BackupManager.UI.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BackupManager.UI.ViewModels;

/// Одно хранилище: вид, адрес, логин, пароль, путь и защита.
public sealed partial class JobStorageViewModel : ObservableObject
{
    /// <summary>
    /// Used for the secret upload, the storage probe and the remote folder picker.
    /// </summary>
    private readonly ServiceConnection _connection;
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Template for every rebuilt target: Describe and TryBuild copy it with `with`, so
    /// PasswordSecretId and any field not edited here pass through unchanged. It is never
    /// reassigned, so the secret id stays the same for the life of this view model.
    /// </summary>
    private readonly StorageTarget _original;

    /// <summary>
    /// Setting the property runs OnStorageKindChanged, which adjusts the port and refreshes every
    /// property that depends on the kind.
    /// </summary>
    [ObservableProperty] private StorageKind _storageKind;
    [ObservableProperty] private string _host;
    [ObservableProperty] private int _port;
    [ObservableProperty] private string _username;
    /// <summary>
    /// Holds newly typed password or private key text only until TrySavePasswordAsync sends it;
    /// empty means there is nothing new to save.
    /// </summary>
    [ObservableProperty] private string _password = string.Empty;
    /// <summary>
    /// True once a secret exists under the original id, which lets TrySavePasswordAsync accept an
    /// empty Password.
    /// </summary>
    [ObservableProperty] private bool _passwordAlreadySaved;
    [ObservableProperty] private string _remoteRootPath;
    /// <summary>
    /// Kept in display form; TryBuild converts it with Normalize and rejects any text for which
    /// Normalize returns null.
    /// </summary>
    [ObservableProperty] private string _tlsThumbprint;
    [ObservableProperty] private bool _trustAnyCertificate;
    /// <summary>
    /// Position in the job's storage list; 1 marks the primary storage (IsPrimary), and titles and
    /// error messages carry this number.
    /// </summary>
    [ObservableProperty] private int _number = 1;
    /// <summary>
    /// Empty means no pinned SSH host key, and TryBuild then stores null.
    /// </summary>
    [ObservableProperty] private string _sshFingerprint;
    /// <summary>
    /// Filled only after a private key file is loaded, as a status line for the user.
    /// </summary>
    [ObservableProperty] private string _sshKeyStatus = string.Empty;
    [ObservableProperty] private string _s3Bucket;
    [ObservableProperty] private string _s3Region;
    [ObservableProperty] private int _s3ObjectLockDays;
    /// <summary>
    /// Changing the edition flag also refreshes PaidKindChosen, which depends on both this flag and
    /// StorageKind.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PaidKindChosen))] private bool _isFreeEdition;

    /// Виды хранилищ для выбора в списке.
    public IReadOnlyList<EnumOption<StorageKind>> StorageKinds { get; } = new[]
    {
        new EnumOption<StorageKind>(StorageKind.Ftp, "Обычный FTP, без шифрования"),
        new EnumOption<StorageKind>(StorageKind.Ftps, "FTPS — шифрование TLS"),
        new EnumOption<StorageKind>(StorageKind.NetworkShare, "Сетевая папка (SMB) или папка на диске"),
        new EnumOption<StorageKind>(StorageKind.WebDav, "WebDAV — Яндекс.Диск, Nextcloud, NAS"),
        new EnumOption<StorageKind>(StorageKind.Sftp, "SFTP — по SSH: Linux-сервер, NAS, VPS"),
        new EnumOption<StorageKind>(StorageKind.S3, "S3 — Yandex Object Storage, Selectel, VK Cloud")
    };

    /// <summary>
    /// Assigns backing fields directly rather than properties, so the generated change handlers do
    /// not run while a saved target is loaded, including the port adjustment in
    /// OnStorageKindChanged. The thumbprint is kept in display form, and a missing SSH fingerprint
    /// or bucket becomes an empty string for binding.
    /// </summary>
    public JobStorageViewModel(ServiceConnection connection, IDialogService dialogs, StorageTarget storage,
        bool passwordAlreadySaved)
    {
        _connection = connection;
        _dialogs = dialogs;
        _original = storage;
        _storageKind = storage.Kind;
        _host = storage.Host;
        _port = storage.Port;
        _username = storage.Username;
        _remoteRootPath = storage.RemoteRootPath;
        _tlsThumbprint = CertificateThumbprint.ForDisplay(storage.TlsCertificateThumbprint);
        _trustAnyCertificate = storage.TrustAnyCertificate;
        _passwordAlreadySaved = passwordAlreadySaved;
        _sshFingerprint = storage.SshHostKeyFingerprint ?? string.Empty;
        _s3Bucket = storage.S3Bucket ?? string.Empty;
        _s3Region = storage.S3Region;
        _s3ObjectLockDays = storage.S3ObjectLockDays;
    }

    /// Новое пустое хранилище: сетевая папка и своё имя секрета для пароля.
    public static JobStorageViewModel CreateNew(ServiceConnection connection, IDialogService dialogs) =>
        new(connection, dialogs, new StorageTarget
        {
            Kind = StorageKind.NetworkShare,
            Host = string.Empty,
            Port = 21,
            Username = string.Empty,
            PasswordSecretId = $"ftp.password.{Guid.NewGuid():N}",
            RemoteRootPath = "/"
        }, false);

    /// При переходе на SFTP обычный порт FTP меняется на 22, при возврате на FTP или FTPS — обратно на 21.
    partial void OnStorageKindChanged(StorageKind value)
    {
        // Only the usual FTP ports (0, 21, 990) switch to 22, so a custom port such as 2222 is
        // kept. Going back to FTP or FTPS resets only 22, and to 21 even for FTPS. Example: a new
        // target starts as a network share on port 21, and choosing SFTP changes the port to 22.
        if (value == StorageKind.Sftp && Port is 0 or 21 or 990)
            Port = 22;
        else if ((value is StorageKind.Ftp or StorageKind.Ftps) && Port == 22)
            Port = 21;
        // These properties are computed from StorageKind with no backing field, so each must be
        // announced here or bound controls keep the previous kind's layout.
        OnPropertyChanged(nameof(IsSftp));
        OnPropertyChanged(nameof(IsS3));
        OnPropertyChanged(nameof(PaidKindChosen));
        OnPropertyChanged(nameof(IsFtps));
        OnPropertyChanged(nameof(IsNetworkShare));
        OnPropertyChanged(nameof(IsWebDav));
        OnPropertyChanged(nameof(ShowPort));
        OnPropertyChanged(nameof(HasServerCertificate));
        OnPropertyChanged(nameof(ShowUsernameHint));
        OnPropertyChanged(nameof(ShowHostHint));
        OnPropertyChanged(nameof(ShowPasswordHint));
        OnPropertyChanged(nameof(HostLabel));
        OnPropertyChanged(nameof(HostHint));
        OnPropertyChanged(nameof(UsernameHint));
        OnPropertyChanged(nameof(ListTitle));
    }

    partial void OnHostChanged(string value)
    {
        OnPropertyChanged(nameof(HasServerCertificate));
        OnPropertyChanged(nameof(ListTitle));
    }

    partial void OnPortChanged(int value) => OnPropertyChanged(nameof(ListTitle));

    partial void OnRemoteRootPathChanged(string value) => OnPropertyChanged(nameof(ListTitle));

    /// <summary>
    /// IsPrimary and the number prefix of ListTitle both come from Number.
    /// </summary>
    partial void OnNumberChanged(int value)
    {
        OnPropertyChanged(nameof(IsPrimary));
        OnPropertyChanged(nameof(ListTitle));
    }

    public bool IsSftp => StorageKind == StorageKind.Sftp;
    public bool IsS3 => StorageKind == StorageKind.S3;

    /// Выбран вариант, который на бесплатной версии закрыт.
    public bool PaidKindChosen => IsFreeEdition && !FreeEdition.AllowsStorage(StorageKind);

    public bool IsPrimary => Number == 1;

    /// Строка для списка: «1. адрес — основное».
    public string ListTitle
    {
        get
        {
            // Example: Number 1 with an empty Host gives «1. адрес не указан — основное»; Number 2
            // with a host gives «2. » followed by Describe().
            var where = string.IsNullOrWhiteSpace(Host) ? "адрес не указан" : Describe();
            return IsPrimary ? $"{Number}. {where} — основное" : $"{Number}. {where}";
        }
    }

    public bool IsFtps => StorageKind == StorageKind.Ftps;
    public bool IsNetworkShare => StorageKind == StorageKind.NetworkShare;
    public bool IsWebDav => StorageKind == StorageKind.WebDav;

    /// Порт нужен только FTP, FTPS и SFTP: у остальных он внутри адреса или не нужен.
    public bool ShowPort => StorageKind is StorageKind.Ftp or StorageKind.Ftps or StorageKind.Sftp;

    /// Отпечаток сертификата есть у обоих защищённых видов: FTPS и WebDAV по https.
    public bool HasServerCertificate => IsFtps || (IsWebDav && Host.Trim().StartsWith("https://", StringComparison.OrdinalIgnoreCase));

    /// Подсказка к имени пользователя есть у WebDAV и SFTP.
    public bool ShowUsernameHint => IsWebDav || IsSftp;

    /// У сетевой папки подсказок к адресу и паролю нет.
    public bool ShowHostHint => !IsNetworkShare;
    public bool ShowPasswordHint => !IsNetworkShare;

    /// <summary>
    /// FTP, FTPS and SFTP fall through to the default label.
    /// </summary>
    public string HostLabel => StorageKind switch
    {
        StorageKind.NetworkShare => "Путь к папке или сервер",
        StorageKind.WebDav => "Адрес WebDAV",
        StorageKind.S3 => "Адрес сервиса S3",
        _ => "Адрес сервера"
    };

    public string HostHint => StorageKind switch
    {
        StorageKind.WebDav => "Адрес с https://. Яндекс.Диск — https://webdav.yandex.ru; Nextcloud — https://облако/remote.php/dav/files/имя; QNAP и Synology — адрес WebDAV из настроек хранилища. Порт указывается в адресе, например https://nas:5006.",
        StorageKind.S3 => "Yandex Object Storage — storage.yandexcloud.net; Selectel — s3.storage.selcloud.ru; VK Cloud — hb.vkcs.cloud. Имя пользователя — ключ доступа (Access Key ID), пароль — секретный ключ.",
        StorageKind.Sftp => "Имя или IP-адрес сервера SSH, порт обычно 22. При первой проверке программа покажет отпечаток ключа сервера — сверьте его с сервером и нажмите «Доверять серверу».",
        _ => "Имя или IP-адрес сервера, например 192.168.50.138."
    };

    public string UsernameHint => StorageKind switch
    {
        StorageKind.WebDav => "Для Яндекс.Диска: логин Яндекса и пароль приложения — его выпускают в Яндекс ID, раздел «Безопасность → Пароли приложений», вид «Файлы (WebDAV)». Обычный пароль от почты Яндекс по WebDAV не принимает.",
        StorageKind.Sftp => "Пользователь SSH на сервере. Вход — по паролю или по закрытому ключу SSH: кнопка «Закрытый ключ из файла…» в карточке «Ключ сервера SSH» ниже (ключ без пароля, открытая часть — в ~/.ssh/authorized_keys на сервере).",
        _ => string.Empty
    };

    /// Пароль обязателен: в сетевой папке без логина вход идёт от имени службы Windows.
    public bool PasswordRequired => !IsNetworkShare || !string.IsNullOrWhiteSpace(Username);

    /// Краткая строка для списка: вид и адрес без лишних слов.
    public string Describe() => (_original with
    {
        Kind = StorageKind, Host = Host, Port = Port,
        RemoteRootPath = string.IsNullOrWhiteSpace(RemoteRootPath) ? "/" : RemoteRootPath,
        S3Bucket = S3Bucket
    }).Describe();

    public string SummaryLine
    {
        get
        {
            var target = IsNetworkShare
                ? $"папка {Describe()}{(string.IsNullOrWhiteSpace(Username) ? " (от имени службы)" : $" (пользователь {Username})")}"
                : IsWebDav
                    ? $"WebDAV {Describe()} (пользователь {Username})"
                    : IsS3
                        ? $"S3 {Describe()} (ключ {Username}){(S3ObjectLockDays > 0 ? $", защита от удаления {S3ObjectLockDays} дн." : string.Empty)}"
                        : IsSftp
                            ? $"sftp://{Username}@{Host}:{Port}{RemoteRootPath}{(string.IsNullOrWhiteSpace(SshFingerprint) ? " (ключ сервера не сохранён)" : " (ключ сервера проверяется)")}"
                            : $"{(IsFtps ? "ftps" : "ftp")}://{Username}@{Host}:{Port}{RemoteRootPath}";
            return target + (HasServerCertificate
                ? string.IsNullOrWhiteSpace(TlsThumbprint)
                    ? " (шифрование, сертификат проверяется обычным образом)"
                    : " (шифрование, разрешён сертификат с сохранённым отпечатком)"
                : string.Empty);
        }
    }

    /// Проверившийся набор с полей; ошибка — причина.
    public bool TryBuild(bool several, out StorageTarget storage, out string error)
    {
        // On failure the caller gets the untouched original plus a message. Checks run in order
        // and stop at the first error, and the storage number is prefixed only when the job has
        // several storages.
        storage = _original;
        error = string.Empty;
        var where = several ? $"Хранилище №{Number}: " : string.Empty;
        // Network shares and other kinds differ only in the wording of the missing-address error.
        if (string.IsNullOrWhiteSpace(Host))
        {
            error = where + (IsNetworkShare ? "укажите путь к сетевой папке или сервер." : "укажите адрес сервера.");
            return false;
        }
        // JobValidator decides which share paths and WebDAV addresses are accepted; the messages
        // describe the forms shown to the user.
        if (IsNetworkShare && !BackupManager.Application.Jobs.JobValidator.IsSharePath(Host))
        {
            error = where + "путь к сетевой папке указывается как \\\\сервер\\папка (например \\\\nas\\backups), только сервер \\\\nas или папка на диске, например D:\\Backups.";
            return false;
        }
        if (IsWebDav && !BackupManager.Application.Jobs.JobValidator.IsWebDavAddress(Host))
        {
            error = where + "адрес WebDAV указывается целиком, начиная с https://, например https://webdav.yandex.ru.";
            return false;
        }
        if (IsS3 && string.IsNullOrWhiteSpace(S3Bucket))
        {
            error = where + "укажите бакет S3.";
            return false;
        }
        // The lock period must be 0 to 3650 days; 0 is allowed, and SummaryLine then adds no
        // protection note.
        if (IsS3 && (S3ObjectLockDays < 0 || S3ObjectLockDays > 3650))
        {
            error = where + "защита от удаления — от 0 до 3650 дней.";
            return false;
        }
        // Ключ сервера SSH: «SHA256:…» — это как ssh-keygen печатает отпечаток, без него вход всё равно возможен.
        if (IsSftp && !string.IsNullOrWhiteSpace(SshFingerprint)
            && !SshFingerprint.Trim().StartsWith("SHA256:", StringComparison.Ordinal))
        {
            error = where + "отпечаток ключа сервера SSH указывается как SHA256:… — проще нажать «Доверять серверу» после проверки.";
            return false;
        }
        // Отпечаток сертификата должен распознаваться как шестнадцатеричная строка.
        if (HasServerCertificate && !string.IsNullOrWhiteSpace(TlsThumbprint)
            && CertificateThumbprint.Normalize(TlsThumbprint) is null)
        {
            error = where + "отпечаток сертификата не распознан. Нужны только шестнадцатеричные знаки, например 9E:F6:CB:69… Проще нажать «Доверять сертификату сервера».";
            return false;
        }
        // Normalises the fields. It trims text and falls back to / for the root and ru-central1
        // for the region. It clears values that do not belong to the chosen kind: the thumbprint
        // and trust flag without a server certificate, the SSH fingerprint outside SFTP, and the
        // bucket and lock days outside S3. The thumbprint is saved in the form Normalize returns,
        // not the display form held in TlsThumbprint.
        storage = _original with
        {
            Kind = StorageKind,
            Host = Host.Trim(),
            Port = Port,
            Username = Username.Trim(),
            RemoteRootPath = string.IsNullOrWhiteSpace(RemoteRootPath) ? "/" : RemoteRootPath.Trim(),
            TlsCertificateThumbprint = HasServerCertificate ? CertificateThumbprint.Normalize(TlsThumbprint) : null,
            TrustAnyCertificate = HasServerCertificate && TrustAnyCertificate,
            SshHostKeyFingerprint = IsSftp && !string.IsNullOrWhiteSpace(SshFingerprint) ? SshFingerprint.Trim() : null,
            S3Bucket = IsS3 ? S3Bucket.Trim() : null,
            S3Region = string.IsNullOrWhiteSpace(S3Region) ? "ru-central1" : S3Region.Trim(),
            S3ObjectLockDays = IsS3 ? S3ObjectLockDays : 0
        };
        return true;
    }

    public async System.Threading.Tasks.Task<bool> TrySavePasswordAsync(string title, bool several)
    {
        // Three outcomes. A typed secret is sent and reported as saved. If nothing is typed and
        // nothing is saved, the call fails when PasswordRequired is true. Otherwise the stored
        // secret is kept. Example: a network share with an empty Username needs no password and
        // passes.
        if (!string.IsNullOrEmpty(Password))
        {
            // Пароль уходит в защищённое хранилище через существующее имя секрета.
            var id = _original.PasswordSecretId;
            // Id and password are copied into locals so the lambda sends the values read here, not
            // whatever the properties hold when it runs.
            var password = Password;
            if (!await _connection.TryInvokeAsync((client, token) => client.SetSecretAsync(id, password, token)))
            {
                _dialogs.ShowError("Не удалось сохранить пароль: служба недоступна.", title);
                return false;
            }
            // Clearing the field after a successful send means a later call does not send it
            // again, and PasswordAlreadySaved keeps the empty field acceptable.
            Password = string.Empty;
            PasswordAlreadySaved = true;
            return true;
        }
        if (!PasswordAlreadySaved && PasswordRequired)
        {
            _dialogs.ShowWarning(several
                ? $"Укажите пароль для подключения к хранилищу №{Number}."
                : "Укажите пароль для подключения к хранилищу.", title);
            return false;
        }
        return true;
    }

    /// Проверившийся набор и пароль, который уже ушёл в защищённое хранилище.
    public async System.Threading.Tasks.Task<StorageTarget?> TryPrepareAsync(string title, bool several = false)
    {
        // Validation runs before the secret upload, so an invalid form never stores a password.
        // The target is returned only when both steps succeed. Each failure has already shown its
        // own dialog, so callers just stop on null.
        if (!TryBuild(several, out var storage, out var error))
        {
            _dialogs.ShowWarning(error, title);
            return null;
        }
        return await TrySavePasswordAsync(title, several) ? storage : null;
    }

    [RelayCommand]
    private void BrowseLocalFolder()
    {
        // The folder dialog starts from the current host and root joined into one path.
        var current = NetworkPaths.Combine(Host, RemoteRootPath);
        var chosen = _dialogs.PickFolder("Папка для резервных копий", current);
        if (chosen is null) return;
        string? servicePath;
        // ToServicePath can throw IOException for a folder it cannot convert; the message is shown
        // and the fields stay as they were.
        try { servicePath = NetworkPaths.ToServicePath(chosen); }
        catch (IOException ex) { _dialogs.ShowWarning(ex.Message, "Папка для резервных копий"); return; }
        // The service path is split back into Host and RemoteRootPath, and their change handlers
        // update ListTitle.
        var (host, root) = NetworkPaths.Split(servicePath);
        Host = host;
        RemoteRootPath = root;
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task TrustServerCertificateAsync()
    {
        if (!HasServerCertificate)
        {
            _dialogs.ShowWarning("Сертификат есть только у соединения с шифрованием: FTPS или WebDAV по https.", "Сертификат сервера");
            return;
        }
        // Uses the checked target, so a typed password is stored before the probe, and an invalid
        // form stops here with its own warning.
        var storage = await TryPrepareAsync("Сертификат сервера");
        if (storage is null) return;

        StorageCertificateInfo? presented;
        try
        {
            // An error raised on the service side over StreamJsonRpc arrives as
            // RemoteInvocationException and is shown as is; a null result is handled below.
            presented = await _connection.TryInvokeAsync((client, token) => client.ProbeStorageCertificateAsync(storage, token));
        }
        catch (StreamJsonRpc.RemoteInvocationException ex)
        {
            _dialogs.ShowError(ex.Message, "Сертификат сервера");
            return;
        }
        if (presented is null)
        {
            _dialogs.ShowWarning("Сервер не предъявил сертификат. Проверьте адрес и порт: возможно, шифрование на сервере выключено.", "Сертификат сервера");
            return;
        }

        // The display form is both shown and stored, so the value the user confirmed is exactly
        // what TryBuild later normalises.
        var thumbprint = CertificateThumbprint.ForDisplay(presented.Thumbprint);
        var ok = _dialogs.Confirm(
            "Сервер представился таким сертификатом:\n\n"
            + $"Кому выдан: {presented.Subject}\n"
            + $"Кем выдан: {presented.Issuer}\n"
            + $"Действует: с {presented.ValidFromUtc.ToLocalTime():dd.MM.yyyy} "
            + $"по {presented.ValidToUtc.ToLocalTime():dd.MM.yyyy}\n"
            + $"Отпечаток SHA-256:\n{thumbprint}\n\n"
            + (presented.SelfSigned ? "Сертификат сервер выпустил сам — для домашних и офисных хранилищ это обычное дело.\n\n" : string.Empty)
            + "Доверять этому сертификату? Дальше соединение будет приниматься только с ним.",
            "Сертификат сервера");
        if (!ok) return;

        // Pinning the confirmed thumbprint turns off TrustAnyCertificate, matching the prompt's
        // promise that only this certificate is accepted afterwards.
        TlsThumbprint = thumbprint;
        TrustAnyCertificate = false;
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task TrustSshServerAsync()
    {
        // Reuses ProbeStorageCertificateAsync. The Thumbprint of the result is shown as the SSH
        // key fingerprint and stored as is, without ForDisplay.
        if (!IsSftp) return;
        var storage = await TryPrepareAsync("Ключ сервера SSH");
        if (storage is null) return;

        StorageCertificateInfo? presented;
        try
        {
            presented = await _connection.TryInvokeAsync((client, token) => client.ProbeStorageCertificateAsync(storage, token));
        }
        catch (StreamJsonRpc.RemoteInvocationException ex)
        {
            _dialogs.ShowError(ex.Message, "Ключ сервера SSH");
            return;
        }
        // A null result ends the command without a message, unlike the certificate command.
        if (presented is null) return;

        var ok = _dialogs.Confirm(
            $"Сервер {Host}:{Port} предъявил ключ SSH с отпечатком:\n\n{presented.Thumbprint}\n\n"
            + "Сверьте его с сервером — на Linux это команда ssh-keygen -lf /etc/ssh/ssh_host_ed25519_key.pub, "
            + "на NAS — раздел SSH в настройках. Совпадает — доверяйте: дальше программа будет подключаться только "
            + "к серверу с этим ключом, и подмена сервера будет видна.\n\nДоверять этому серверу?",
            "Ключ сервера SSH");
        // Only a confirmed fingerprint is written; declining keeps any earlier fingerprint.
        if (ok) SshFingerprint = presented.Thumbprint;
    }

    [RelayCommand]
    private void PickSshKeyFile()
    {
        // Какой именно файл — решает пользователь; в списке показываем всё, чтобы не прятать закрытый ключ.
        var file = _dialogs.PickFileToOpen("Закрытый ключ SSH", "Ключ SSH (id_*, *.pem, *.key)|*.*");
        if (file is null) return;
        try
        {
            // Files over 64 KiB (65 536 bytes) are rejected before reading, so a wrong pick is
            // never loaded into memory whole.
            if (new FileInfo(file).Length > 64 * 1024)
            {
                _dialogs.ShowWarning($"Файл «{file}» больше 64 КБ — это не ключ SSH.", "Закрытый ключ SSH");
                return;
            }
            // The whole text is read so that IsPrivateKey can tell a private key from a one-line
            // public key.
            var text = File.ReadAllText(file);
            // Открытая часть (id_ed25519.pub) — короткая строка «ssh-ed25519 AAAA… комментарий» в одну строку.
            if (!SftpStorageProvider.IsPrivateKey(text))
            {
                _dialogs.ShowWarning($"В файле «{Path.GetFileName(file)}» нет закрытого ключа (строки «-----BEGIN … PRIVATE KEY-----»). "
                    + "Выберите закрытую часть ключа — файл без «.pub».", "Закрытый ключ SSH");
                return;
            }
            // The key text goes into Password, so TrySavePasswordAsync stores it under the same
            // secret id a password would use. Loading a key therefore replaces any typed password.
            Password = text;
            SshKeyStatus = $"Вход по ключу из «{Path.GetFileName(file)}» — сохранится зашифрованным вместе с заданием. Открытую часть (.pub) добавьте на сервере в ~/.ssh/authorized_keys.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _dialogs.ShowError($"Файл ключа «{file}» не прочитан: {ex.Message}", "Закрытый ключ SSH");
        }
    }

    [RelayCommand]
    private void PickCertificateFile()
    {
        var file = _dialogs.PickFileToOpen("Файл сертификата сервера", "Сертификат (*.crt;*.cer;*.pem)|*.crt;*.cer;*.pem|Все файлы (*.*)|*.*");
        if (file is null) return;
        try
        {
            // The certificate is disposed at the end of the block. Its thumbprint comes from
            // CertificateThumbprint.Compute and is kept in display form, and TrustAnyCertificate
            // is cleared just as when a presented certificate is trusted.
            using var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(file);
            TlsThumbprint = CertificateThumbprint.ForDisplay(CertificateThumbprint.Compute(certificate));
            TrustAnyCertificate = false;
            _dialogs.ShowInformation($"Отпечаток прочитан из файла:\n{TlsThumbprint}\n\nКому выдан: {certificate.Subject}", "Сертификат сервера");
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or IOException or UnauthorizedAccessException)
        {
            // Only read and parse errors become a message; other exceptions propagate.
            _dialogs.ShowError($"Не удалось прочитать сертификат из файла «{file}»: {ex.Message}", "Сертификат сервера");
        }
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task BrowseRemoteFolderAsync()
    {
        // The folder picker is given the checked target, with any typed password already stored.
        var storage = await TryPrepareAsync("Выбор папки");
        if (storage is null) return;

        var picker = new RemoteFolderPickerViewModel(_connection, _dialogs, storage, RemoteRootPath);
        // The remote folder list is opened at the current root before the window is shown.
        await picker.OpenAsync(RemoteRootPath);
        var window = new RemoteFolderPickerWindow { DataContext = picker, Owner = System.Windows.Application.Current.MainWindow };
        // The picker signals closing through an event; setting DialogResult ends ShowDialog with
        // the chosen value.
        picker.CloseRequested += (_, chosen) => { window.DialogResult = chosen; window.Close(); };
        // RemoteRootPath changes only when the dialog returns true and a path was chosen;
        // cancelling keeps the old root.
        if (window.ShowDialog() == true && picker.ChosenPath is not null)
            RemoteRootPath = picker.ChosenPath;
    }
}
