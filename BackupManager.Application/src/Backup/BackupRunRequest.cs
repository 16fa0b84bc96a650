namespace BackupManager.Application.Backup;

/// <summary>Запрос на один запуск задания: вручную или по расписанию.</summary>
public sealed record BackupRunRequest
{
    public Guid RunId { get; init; } = Guid.NewGuid();

    /// <summary>Время по расписанию; <c>null</c> — запуск вручную.</summary>
    public DateTimeOffset? ScheduledForUtc { get; init; }

    /// <summary>Запуск пропущенной копии после простоя службы.</summary>
    public bool IsMissedRun { get; init; }
}
