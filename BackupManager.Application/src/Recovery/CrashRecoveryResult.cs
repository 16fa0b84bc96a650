namespace BackupManager.Application.Recovery;

/// <summary>Результат восстановления после сбоя.</summary>
public sealed record CrashRecoveryResult
{
    /// <summary>Пути локальных временных файлов, которые удалены.</summary>
    public IReadOnlyList<string> RemovedLocalFiles { get; init; } = Array.Empty<string>();

    /// <summary>Сколько незавершённых выгрузок (<c>.uploading</c>) убрано в облаке.</summary>
    public int RemovedStaleUploads { get; init; }

    /// <summary>Идентификаторы прерванных запусков — помечены как провальные.</summary>
    public IReadOnlyList<Guid> InterruptedRuns { get; init; } = Array.Empty<Guid>();

    /// <summary>Идентификаторы заданий, чей запуск по расписанию прервался посреди работы.</summary>
    public IReadOnlyList<Guid> InterruptedScheduledJobs { get; init; } = Array.Empty<Guid>();

    /// <summary>Нефатальные замечания (например, облако недоступно).</summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}
