namespace BackupManager.Core.Events;

/// <summary>
/// Событие для уведомлений и отчётов центру. Ключ дедупликации задают события-проблемы:
/// ключи проблем задания начинаются с «{JobId}:».
/// </summary>
public abstract record NotificationEvent
{
    public abstract NotificationKind Kind { get; }

    public DateTimeOffset OccurredAtUtc { get; init; }

    public Guid? JobId { get; init; }

    public string? JobName { get; init; }

    public Guid? RunId { get; init; }

    /// <summary>Ключ открытой проблемы; null — событие не дедуплицируется.</summary>
    public virtual string? DeduplicationKey => null;

    /// <summary>Префикс ключа: задание или служба целиком.</summary>
    protected string Scope => JobId is { } id ? id.ToString() : "service";
}
