namespace BackupManager.Core.Model;

public enum StorageKind
{
    Ftp,
    /// <summary>FTPS с неявным TLS (обычно порт 990).</summary>
    Ftps,
    /// <summary>FTPS с явным TLS (AUTH TLS, обычно порт 21).</summary>
    FtpsExplicit,
    /// <summary>Сетевая папка SMB (\\server\share) или папка на диске.</summary>
    NetworkShare,
    WebDav,
    Sftp,
    S3,
    /// <summary>Файлы прямо в центр отчётов.</summary>
    Hub
}
