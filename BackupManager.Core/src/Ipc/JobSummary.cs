using BackupManager.Core.Model;

namespace BackupManager.Core.Ipc;

/// <summary>Строка списка заданий: состояние, последняя удачная и следующая копия.</summary>
public sealed record JobSummary
{
    public Guid JobId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string? ClientName { get; init; }
    public bool IsRunning { get; init; }
    public JobHealthState Health { get; init; }
    public DateTimeOffset? LastSuccessUtc { get; init; }
    public DateTimeOffset? NextRunUtc { get; init; }
    /// <summary>Описания хранилищ; первое — основное.</summary>
    public IReadOnlyList<string>? Storages { get; init; }
    /// <summary>Сервер баз данных задания; null — у задания нет баз.</summary>
    public string? DatabaseServer { get; init; }
}
