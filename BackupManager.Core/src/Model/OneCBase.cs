using System.Text.Json.Serialization;

namespace BackupManager.Core.Model;

/// <summary>База 1С: имя из списка баз и строка подключения (File="…" или Srvr="…";Ref="…").</summary>
public sealed record OneCBase
{
    public string Name { get; init; } = string.Empty;
    public string Connection { get; init; } = string.Empty;
    /// <summary>Пользователь 1С; пусто — без /N.</summary>
    public string User { get; init; } = string.Empty;
    public string PasswordSecretId { get; init; } = string.Empty;

    /// <summary>Папка файловой базы; null у серверной.</summary>
    [JsonIgnore]
    public string? FileFolder => OneCConnection.FileFolder(Connection);
}
