/*
 * An alert entry identified by its Key, loaded and saved whole through IAlertStateStore.
 */
namespace BackupManager.Core.Abstractions;

/// <summary>Запись о проблеме для дедупликации уведомлений.</summary>
public sealed record AlertRecord
{
    public string Key { get; init; } = string.Empty;

    public AlertState State { get; init; }

    public string? Reason { get; init; }

    public DateTimeOffset FirstDetectedUtc { get; init; }

    public DateTimeOffset? LastSentUtc { get; init; }

    public Guid? RunId { get; init; }
}
