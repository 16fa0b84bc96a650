using System;
using System.Collections.Generic;

namespace BackupManager.Application.Reporting;

/// <summary>
/// Состояние применения задач центра на машине: по нему центр узнаёт, применён ли сохранённый им
/// набор, и видит, когда машина это сделала.
/// </summary>
public sealed record HubJobSyncState
{
    /// <summary>
    /// Серийный номер набора, который машина последней применила у себя.
    /// </summary>
    public long AppliedSerial { get; init; }

    /// <summary>
    /// Null until the machine has applied some set; a set with the hub does not imply it has been
    /// applied.
    /// </summary>
    public DateTimeOffset? AppliedAtUtc { get; init; }

    /// <summary>Как завершилась последняя попытка: <see cref="HubJobSyncStatuses"/>.</summary>
    public string Status { get; init; } = HubJobSyncStatuses.Idle;

    /// <summary>
    /// Free text about the last attempt; it does not change what the serial numbers mean.
    /// </summary>
    public string? Message { get; init; }

    /// <summary>
    /// Серийный номер набора, применение которого провалилось.
    /// </summary>
    public long? FailedSerial { get; init; }

    /// <summary>
    /// Просьба применить текущий набор повторно.
    /// </summary>
    public bool ReapplyCurrent { get; init; }

    /// <summary>
    /// Опубликованные записи: по ключу — отпечаток и время публикации.
    /// </summary>
    public IReadOnlyDictionary<string, PublishedState> Published { get; init; }
        = new Dictionary<string, PublishedState>();
}

/// <summary>
/// One published entry: its fingerprint and the moment it was published.
/// </summary>
public sealed record PublishedState(string Fingerprint, DateTimeOffset AtUtc);
