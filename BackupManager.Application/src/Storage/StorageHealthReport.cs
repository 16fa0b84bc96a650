namespace BackupManager.Application.Storage;

/// <summary>
/// Итог проверки хранилища одной задачи: достаточно ли архивов и вообще виден ли
/// каталог.
/// </summary>
public sealed record StorageHealthReport
{
    /// <summary>Задача, к которой относится проверка.</summary>
    public required Guid JobId { get; init; }

    /// <summary>Название задачи — для сообщений пользователю.</summary>
    public required string JobName { get; init; }

    /// <summary>Каталог задачи виден и его содержимое прочитано.</summary>
    public required bool StorageReachable { get; init; }

    /// <summary>Времена, для которых запись говорит «архив должен быть, а на хранилище его нет».</summary>
    public IReadOnlyList<string> MissingArchives { get; init; } = [];

    /// <summary>Сколько архивов этого пула найдено на хранилище.</summary>
    public int ArchivesOnStorage { get; init; }

    /// <summary>Почему каталог не виден, — для сообщения пользователю.</summary>
    public string? Problem { get; init; }
}
