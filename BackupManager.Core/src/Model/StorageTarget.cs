namespace BackupManager.Core.Model;

/// <summary>Хранилище, куда задание выкладывает копии.</summary>
public sealed record StorageTarget
{
    public StorageKind Kind { get; init; }
    /// <summary>Сервер; для сетевой папки — \\server\share или путь на диске, для WebDAV — адрес.</summary>
    public string Host { get; init; } = string.Empty;
    public int Port { get; init; }
    public string Username { get; init; } = string.Empty;
    public string PasswordSecretId { get; init; } = string.Empty;
    public string RemoteRootPath { get; init; } = "/";
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(30);
    /// <summary>Наибольшая пауза в передаче данных.</summary>
    public TimeSpan DataTimeout { get; init; } = TimeSpan.FromMinutes(2);
    /// <summary>Закреплённый отпечаток сертификата TLS (FTPS, WebDAV).</summary>
    public string? TlsCertificateThumbprint { get; init; }
    public bool TrustAnyCertificate { get; init; }
    /// <summary>Закреплённый отпечаток ключа сервера SSH.</summary>
    public string? SshHostKeyFingerprint { get; init; }
    public string? S3Bucket { get; init; }
    public string S3Region { get; init; } = string.Empty;
    /// <summary>Срок защиты объектов S3 от удаления (Object Lock); 0 — без защиты.</summary>
    public int S3ObjectLockDays { get; init; }

    /// <summary>Краткий адрес хранилища для списков, журнала и отчётов.</summary>
    public string Describe()
    {
        var root = string.IsNullOrWhiteSpace(RemoteRootPath) || RemoteRootPath.Trim() == "/" ? string.Empty : RemoteRootPath.Trim();
        return Kind switch
        {
            StorageKind.NetworkShare => root.Length == 0
                ? Host
                : Host.TrimEnd('\\', '/') + "\\" + root.Trim('\\', '/').Replace('/', '\\'),
            StorageKind.WebDav or StorageKind.Hub => Host.TrimEnd('/') + root,
            StorageKind.S3 => $"{Host.TrimEnd('/')}/{S3Bucket}{root}",
            _ => $"{Host}:{Port}{root}"
        };
    }
}
