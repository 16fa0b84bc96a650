namespace BackupManager.Application.Backup;

/// <summary>Запуск состоялся (и чем кончился) или отказ с причиной.</summary>
public sealed record BackupStartResult(bool Started, BackupStartRefusal Refusal, BackupRunResult? Result)
{
    /// <summary>Текст отказа для пользователя; <c>null</c> — отказ понятен из <see cref="Refusal"/>.</summary>
    public string? Reason { get; init; }

    public static BackupStartResult Refused(BackupStartRefusal refusal, string? reason = null)
        => new(false, refusal, null) { Reason = reason };
}
