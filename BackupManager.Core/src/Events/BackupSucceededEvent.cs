/*
 * A notification of a successful backup: archive name and size, duration, how many backups are
 * kept, and warnings.
 */
namespace BackupManager.Core.Events;

public sealed record BackupSucceededEvent : NotificationEvent
{
    public override NotificationKind Kind => NotificationKind.BackupSucceeded;

    public Guid? BackupId { get; init; }

    public string ArchiveFileName { get; init; } = string.Empty;

    public long ArchiveSizeBytes { get; init; }

    public TimeSpan Duration { get; init; }

    public int BackupsKept { get; init; }

    /// <summary>
    /// Defaults to an empty list, so readers need no null check.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = [];
}
