/*
 * Edits the dedicated report storage. Load copies a saved StorageTarget, or a fresh Hub target
 * with a new password secret id, into bindable fields. TryPrepareAsync validates those fields,
 * sends any newly typed password to the service as a secret, and returns an updated copy of the
 * kept target. The typed password is not put into the target; the target only carries the
 * PasswordSecretId taken from the kept original.
 */
using BackupManager.Core.Model;
using BackupManager.Core.Security;
using BackupManager.UI.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BackupManager.UI.ViewModels;

/// <summary>Отдельное хранилище отчётов: центр отчётов напрямую или обычное хранилище.</summary>
public sealed partial class ReportStorageViewModel(ServiceConnection connection, IDialogService dialogs) : ObservableObject
{
    /// <summary>
    /// The last loaded or prepared target; its secret id and every field not edited here carry over
    /// through the with-copy in TryPrepareAsync.
    /// </summary>
    private StorageTarget _original = NewTarget();

    [ObservableProperty] private StorageKind _storageKind = StorageKind.Hub;
    [ObservableProperty] private string _host = string.Empty;
    [ObservableProperty] private int _port;
    [ObservableProperty] private string _username = string.Empty;
    [ObservableProperty] private string _password = string.Empty;
    [ObservableProperty] private bool _passwordAlreadySaved;
    [ObservableProperty] private string _remoteRootPath = "/";
    [ObservableProperty] private string _tlsThumbprint = string.Empty;
    [ObservableProperty] private bool _trustAnyCertificate;

    public IReadOnlyList<EnumOption<StorageKind>> StorageKinds { get; } =
    [
        new(StorageKind.Hub, "Центр отчётов напрямую"),
        new(StorageKind.Ftp, "Обычный FTP, без шифрования"),
        new(StorageKind.Ftps, "FTPS — шифрование TLS"),
        new(StorageKind.NetworkShare, "Сетевая папка (SMB) или папка на диске"),
        new(StorageKind.WebDav, "WebDAV"),
        new(StorageKind.Sftp, "SFTP — по SSH"),
        new(StorageKind.S3, "S3"),
    ];

    /// <summary>Заполняет поля сохранённым хранилищем; без него — новое, центр отчётов.</summary>
    public void Load(StorageTarget? dedicatedStorage)
    {
        _original = dedicatedStorage ?? NewTarget();
        StorageKind = _original.Kind;
        Host = _original.Host;
        Port = _original.Port;
        Username = _original.Username;
        // The stored password is not read back: the field starts empty and PasswordAlreadySaved
        // tells the form that one exists.
        Password = string.Empty;
        RemoteRootPath = _original.RemoteRootPath;
        TlsThumbprint = CertificateThumbprint.ForDisplay(_original.TlsCertificateThumbprint);
        TrustAnyCertificate = _original.TrustAnyCertificate;
        // A fresh target has no stored secret yet, so TryPrepareAsync will then require a typed
        // password.
        PasswordAlreadySaved = dedicatedStorage is not null;
    }

    /// <summary>Проверенное хранилище с паролем, уже переданным службе; <c>null</c> — причина показана.</summary>
    public async Task<StorageTarget?> TryPrepareAsync(string title)
    {
        if (string.IsNullOrWhiteSpace(Host))
        {
            dialogs.ShowWarning("Укажите адрес хранилища отчётов.", title);
            return null;
        }
        // An empty thumbprint is allowed and normalizes to null; a non-empty one must be
        // recognized.
        if (!string.IsNullOrWhiteSpace(TlsThumbprint) && CertificateThumbprint.Normalize(TlsThumbprint) is null)
        {
            dialogs.ShowWarning("Отпечаток сертификата не распознан: нужны шестнадцатеричные знаки, например 9E:F6:CB:69…", title);
            return null;
        }
        if (!string.IsNullOrEmpty(Password))
        {
            var id = _original.PasswordSecretId;
            var password = Password;
            // On failure nothing is returned and the typed password stays in the field, so the
            // user can simply try again.
            if (!await connection.TryInvokeAsync((client, token) => client.SetSecretAsync(id, password, token)))
            {
                dialogs.ShowError("Не удалось сохранить пароль: служба недоступна.", title);
                return null;
            }
            // Once the service holds the secret, the field is cleared and later calls rely on
            // PasswordAlreadySaved.
            Password = string.Empty;
            PasswordAlreadySaved = true;
        }
        else if (!PasswordAlreadySaved)
        {
            dialogs.ShowWarning("Укажите пароль хранилища отчётов.", title);
            return null;
        }
        // Storing the result back in _original makes later calls build on it: a second prepare
        // with an empty password field passes, because PasswordAlreadySaved is now true.
        return _original = _original with
        {
            Kind = StorageKind,
            Host = Host.Trim(),
            Port = Port,
            Username = Username.Trim(),
            // Центр отдаёт только свою корневую папку.
            RemoteRootPath = StorageKind == StorageKind.Hub || string.IsNullOrWhiteSpace(RemoteRootPath) ? "/" : RemoteRootPath.Trim(),
            TlsCertificateThumbprint = CertificateThumbprint.Normalize(TlsThumbprint),
            TrustAnyCertificate = TrustAnyCertificate,
        };
    }

    /// <summary>
    /// Each new target gets its own GUID-based secret id ("N" format: 32 hex digits without
    /// dashes), so separate new storages use separate password slots.
    /// </summary>
    private static StorageTarget NewTarget() => new()
    {
        Kind = StorageKind.Hub,
        Host = string.Empty,
        Username = string.Empty,
        PasswordSecretId = $"report.password.{Guid.NewGuid():N}",
        RemoteRootPath = "/",
    };
}
