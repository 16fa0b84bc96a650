using BackupManager.Core.Model;

namespace BackupManager.Application.Retention;

/// <summary>Outcome of one housekeeping pass on one target.</summary>
public sealed record RetentionResult
{
    /// <summary>
    /// Kept is required while the byte totals default to zero.
    /// </summary>
    public required int Kept { get; init; }
    public long KeptBytes { get; init; }

    /// <summary>Bytes of <see cref="KeptBytes"/> this tool wrote; <c>null</c> when it could
    /// not be determined.</summary>
    public long? OursBytes { get; init; }

    /// <summary>The storage's capacity, when known.</summary>
    public StorageCapacity? Capacity { get; init; }

    /// <summary>Stable per-storage key.</summary>
    public string? StorageId { get; init; }

    /// <summary>
    /// Empty rather than null when a pass deleted or warned about nothing.
    /// </summary>
    public IReadOnlyList<string> Deleted { get; init; } = [];
    public IReadOnlyList<string> Warnings { get; init; } = [];
}
