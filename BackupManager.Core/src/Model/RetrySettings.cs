namespace BackupManager.Core.Model;

/// <summary>Повторы запуска после ошибки.</summary>
public sealed record RetrySettings
{
    public int MaxAttempts { get; init; } = 3;
    /// <summary>Пауза перед повтором N; последняя действует для всех следующих.</summary>
    public IReadOnlyList<TimeSpan> Delays { get; init; } = [TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5)];
}
