namespace BackupManager.UI.ViewModels;

/// <summary>Запись «фильтр по заданию» на вкладке «Журнал».</summary>
public sealed record JobFilterOption(Guid? JobId, string Title, IReadOnlyList<string>? StorageList = null)
{
    /// <summary>Сервер баз данных задания; задаётся инициализатором свойства.</summary>
    public string? DatabaseServer { get; init; }

    /// <summary>Хранилища задания; пустой список, если они не заданы.</summary>
    public IReadOnlyList<string> Storages => StorageList ?? Array.Empty<string>();

    /// <summary>
    /// Overridden so list controls bound to this record show the title text instead of the record's
    /// generated ToString.
    /// </summary>
    public override string ToString() => Title;
}
