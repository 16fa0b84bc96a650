/*
 * Turns the text of a 1C base list into entries: a bracketed line starts a base and sets its name,
 * and the first Connect= line after it supplies the connection string. An entry is kept only if
 * that string yields a file folder or a server path. Lines before the first header are ignored.
 */
using BackupManager.Core.Abstractions;
using BackupManager.Core.Model;

namespace BackupManager.Infrastructure.OneC;

/// <summary>Разбор файла списка баз 1С (ibases.v8i).</summary>
public static class IbasesFile
{
    private const string ConnectKey = "Connect=";

    /// <param name="listedBy">Для диагностики: из чьего меню взят список («Администратор», «все пользователи»).</param>
    public static IReadOnlyList<OneCBaseInfo> Parse(string text, string listedBy)
    {
        var result = new List<OneCBaseInfo>();
        string? name = null;

        // A leading BOM is dropped, and Trim later strips the '\r' of CRLF line endings.
        foreach (var raw in text.TrimStart('\uFEFF').Split('\n'))
        {
            var line = raw.Trim();

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                name = line[1..^1].Trim();
                continue;
            }

            if (name != null && line.StartsWith(ConnectKey, StringComparison.OrdinalIgnoreCase))
            {
                var connection = line[ConnectKey.Length..].Trim();
                // Берём только файловые и серверные базы
                if (OneCConnection.FileFolder(connection) != null || OneCConnection.ServerPath(connection) != null)
                    result.Add(new OneCBaseInfo(name, connection, listedBy));
                // Clearing the name makes later Connect= lines in the same section count for
                // nothing until the next header.
                name = null;
            }
        }

        return result;
    }
}
