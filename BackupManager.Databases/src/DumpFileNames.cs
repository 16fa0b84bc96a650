using System.Text;

namespace BackupManager.Databases;

/// <summary>
/// Имя файла копии для базы: имя базы с заменой недопустимых для имени файла символов (<c>\ / : * ? " &lt; &gt; |</c> и
/// управляющие) на <c>_</c> и расширением вида. Коллизии после такой замены (например, <c>a/b</c> и <c>a|b</c>) чинятся
/// добавлением счётчика перед расширением: <c>a_b.bak</c>, потом <c>a_b_2.bak</c>, <c>a_b_3.bak</c>…
/// </summary>
internal static class DumpFileNames
{
    /// <summary>Символы, недопустимые в имени файла на любой платформе, которую поддерживает приложение.</summary>
    private static readonly char[] Invalid = ['\\', '/', ':', '*', '?', '"', '<', '>', '|'];

    /// <summary>
    /// Имя файла для базы <paramref name="databaseName"/> с расширением <paramref name="extension"/>
    /// (ведущая точка обязательна: <c>.bak</c>, <c>.dump</c>), не совпадающее с уже выданными в <paramref name="used"/>.
    /// Выданное имя добавляется в <paramref name="used"/>: так файлы одной копии не перетрут друг друга.
    /// </summary>
    public static string For(string databaseName, string extension, ISet<string> used)
    {
        var sanitized = new StringBuilder(databaseName.Length);
        // Trimming first keeps leading spaces out of the name; control characters are replaced
        // along with the listed ones.
        foreach (var ch in databaseName.Trim())
            sanitized.Append(char.IsControl(ch) || Array.IndexOf(Invalid, ch) >= 0 ? '_' : ch);
        // Trailing dots and spaces are stripped after replacement, so a name like "db. " becomes
        // "db".
        var stem = sanitized.ToString().TrimEnd('.', ' ');
        // An empty or all-dots name still yields a usable file, e.g. "database.bak".
        if (stem.Length == 0) stem = "database";
        if (stem.Length > 100) stem = stem[..100];   // некоторые приёмники обрезают длинный путь/имя файла

        var candidate = stem + extension;
        // Add returns false for an already issued name, so the counter starts at 2: "a_b.bak",
        // then "a_b_2.bak". The set's comparer decides whether names differing only in case
        // collide.
        for (var suffix = 2; !used.Add(candidate); suffix++)
            candidate = $"{stem}_{suffix}{extension}";
        return candidate;
    }
}
