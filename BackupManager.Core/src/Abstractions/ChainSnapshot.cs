namespace BackupManager.Core.Abstractions;

/// <summary>Состав текущей цепочки копий задания: по нему находятся изменения.</summary>
public sealed record ChainSnapshot
{
    public Guid JobId { get; init; }

    public Guid ChainId { get; init; }

    public DateTimeOffset UpdatedUtc { get; init; }

    public IReadOnlyDictionary<string, ChainFileEntry> Files { get; init; } = new Dictionary<string, ChainFileEntry>();
}
