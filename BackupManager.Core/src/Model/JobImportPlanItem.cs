namespace BackupManager.Core.Model;

/// <summary>Задание из файла переноса, как оно будет импортировано.</summary>
public sealed record JobImportPlanItem
{
    public BackupJob Job { get; init; } = new();
    /// <summary>В файле есть пароли задания.</summary>
    public bool HasPassword { get; init; }
    /// <summary>Имя существующего задания, которое будет заменено; null — задание новое.</summary>
    public string? ReplacesExistingName { get; init; }
}
