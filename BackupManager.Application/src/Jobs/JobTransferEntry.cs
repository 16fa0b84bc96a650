using BackupManager.Core.Model;

namespace BackupManager.Application.Jobs;

/// <summary>Задание в файле переноса и его пароли открытым текстом.</summary>
public sealed record JobTransferEntry
{
    public BackupJob? Job { get; init; }
    /// <summary>Пароль основного хранилища.</summary>
    public string? Password { get; init; }
    /// <summary>Пароли дополнительных хранилищ, по порядку.</summary>
    public List<string?> AdditionalPasswords { get; init; } = [];
    public string? DatabasePassword { get; init; }
    public string? ArchivePassword { get; init; }
    /// <summary>Пароли баз 1С, по порядку.</summary>
    public List<string?> OneCPasswords { get; init; } = [];
}
