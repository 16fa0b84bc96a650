using BackupManager.Core.Abstractions;

namespace BackupManager.Infrastructure.Configuration;

/// <summary>
/// Папки данных программы. По умолчанию — общий каталог программ ОС (в Windows — %ProgramData%\MilaNor);
/// папки создаются сразу, чтобы служба и окно не проверяли их перед каждой записью.
/// </summary>
public sealed class AppPaths : IAppPaths
{
    public AppPaths()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MilaNor"))
    {
    }

    /// <param name="root">Корень данных: задаётся настройкой службы или тестом.</param>
    public AppPaths(string root)
    {
        var full = Path.GetFullPath(root);
        ConfigDirectory = Create(full, "config");
        StateDirectory = Create(full, "state");
        SecretsDirectory = Create(full, "secrets");
        LogsDirectory = Create(full, "logs");
        TempDirectory = Create(full, "temp");
        RestoreTempDirectory = Create(full, "temp", "restore");
    }

    /// <summary>Задания и настройки (jobs.json, settings.json).</summary>
    public string ConfigDirectory { get; }

    /// <summary>Рабочее состояние службы: история, состояние синхронизации, файлы 1С.</summary>
    public string StateDirectory { get; }

    /// <summary>Пароли и ключи хранилищ.</summary>
    public string SecretsDirectory { get; }

    /// <summary>Журналы службы и окна.</summary>
    public string LogsDirectory { get; }

    /// <summary>Временные архивы заданий.</summary>
    public string TempDirectory { get; }

    /// <summary>Скачанные для восстановления и проверки архивы.</summary>
    public string RestoreTempDirectory { get; }

    private static string Create(params string[] parts)
    {
        var path = Path.Combine(parts);
        Directory.CreateDirectory(path);
        return path;
    }
}
