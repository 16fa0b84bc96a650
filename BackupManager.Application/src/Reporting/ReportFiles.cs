namespace BackupManager.Application.Reporting;

/// <summary>Части имён файлов в папке отчётов.</summary>
internal static class ReportFiles
{
    /// <summary>Имя машины без символов, недопустимых в имени файла на любом хранилище.</summary>
    public static string Safe(string value)
    {
        var chars = value.Trim().Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' ? c : '_').ToArray();
        return chars.Length == 0 ? "_" : new string(chars);
    }
}
