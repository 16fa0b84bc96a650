namespace BackupManager.Core.Model;

/// <summary>Сервер баз данных задания и выбранные базы.</summary>
public sealed record DatabaseSource
{
    public DatabaseKind Kind { get; init; }
    public string Server { get; init; } = string.Empty;
    /// <summary>Порт; 0 — порт по умолчанию.</summary>
    public int Port { get; init; }
    public DatabaseAuthentication Authentication { get; init; }
    public string Username { get; init; } = string.Empty;
    public string PasswordSecretId { get; init; } = string.Empty;
    /// <summary>Базы для копии; пусто — все пользовательские базы сервера.</summary>
    public IReadOnlyList<string> Databases { get; init; } = [];
    public bool TrustServerCertificate { get; init; }
    /// <summary>Папка для выгрузки, видимая серверу; null — временная папка задания.</summary>
    public string? DumpDirectory { get; init; }
    /// <summary>Папка программ сервера (pg_dump и др.); null — найти самим.</summary>
    public string? ToolsDirectory { get; init; }

    public string Describe() =>
        (Kind == DatabaseKind.MsSql ? "SQL Server " : "PostgreSQL ") + Server + (Port > 0 ? ":" + Port : string.Empty);
}
