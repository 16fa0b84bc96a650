namespace BackupManager.Core.Model;

/// <summary>Разбор строки подключения 1С из списка баз (ibases.v8i).</summary>
public static class OneCConnection
{
    /// <summary>Папка файловой базы из File="…"; null, если базы не файловая.</summary>
    public static string? FileFolder(string? connection) => Value(connection, "File");

    /// <summary>Сервер\база для /S из Srvr="…";Ref="…"; null, если база не серверная.</summary>
    public static string? ServerPath(string? connection) =>
        Value(connection, "Srvr") is { } server && Value(connection, "Ref") is { } name ? server + "\\" + name : null;

    private static string? Value(string? connection, string key)
    {
        foreach (var part in (connection ?? string.Empty).Split(';'))
        {
            var eq = part.IndexOf('=');
            if (eq > 0 && string.Equals(part[..eq].Trim(), key, StringComparison.OrdinalIgnoreCase))
            {
                var value = part[(eq + 1)..].Trim().Trim('"').Trim();
                return value.Length == 0 ? null : value;
            }
        }

        return null;
    }
}
