namespace BackupManager.Core.Abstractions;

/// <summary>Папки данных программы.</summary>
public interface IAppPaths
{
    /// <summary>Настройки и задания (settings.json, jobs.json).</summary>
    string ConfigDirectory { get; }

    /// <summary>Служебное состояние: журналы центра, списки блокировки, файлы параметров 1С.</summary>
    string StateDirectory { get; }

    /// <summary>Зашифрованные секреты.</summary>
    string SecretsDirectory { get; }

    string LogsDirectory { get; }

    /// <summary>Рабочая папка копирования: архивы до отправки и выгрузки баз.</summary>
    string TempDirectory { get; }

    /// <summary>Скачанные для восстановления и проверки архивы.</summary>
    string RestoreTempDirectory { get; }
}
