/*
 * The outcome returned by IArchiveReader.VerifyAsync at either verification level.
 */
namespace BackupManager.Core.Abstractions;

public sealed record ArchiveVerificationResult
{
    public bool Success { get; init; }

    public int EntryCount { get; init; }

    public bool MetadataPresent { get; init; }

    public string? FailureReason { get; init; }
}
