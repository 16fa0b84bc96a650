namespace BackupManager.Core.Model;

/// <summary>Категория ошибки: по ней окно подбирает пояснение, а планировщик решает о повторе.</summary>
public enum ErrorCategory
{
    Unknown,
    /// <summary>Ошибка настроек задания или хранилища.</summary>
    Configuration,
    /// <summary>Сервер не принял имя, пароль или права доступа.</summary>
    Authentication,
    /// <summary>Сервер или папка недоступны, связь оборвалась.</summary>
    Network,
    Timeout,
    /// <summary>Хранилище отказало: нет места, доступа или ответ не сходится.</summary>
    StorageFull,
    /// <summary>Ошибка чтения или записи на диске.</summary>
    Input,
    Archive,
    Cancelled,
    DatabaseServer,
    /// <summary>1С не выгрузила базу.</summary>
    DatabaseProcessing,
    LicenseRequired
}
