using BackupManager.Core.Model;

namespace BackupManager.Application.Backup;

/// <summary>Вид этой копии и цепочка, на которую она опирается.</summary>
public sealed record BackupChainPlan
{
    public BackupType Type { get; init; }

    /// <summary>Почему выбран этот вид, для журнала.</summary>
    public required string Reason { get; init; }

    /// <summary>Копии, которые должны быть на хранилище: полная и звенья после неё.</summary>
    public IReadOnlyList<BackupChainLink> Chain { get; init; } = [];

    public Guid? ChainId { get; init; }
    public int? ChainIndex { get; init; }
    public string? BaseArchiveFileName { get; init; }

    /// <summary>С какого момента брать изменения; <c>null</c> — все файлы.</summary>
    public DateTimeOffset? ChangesSinceUtc { get; init; }
}
