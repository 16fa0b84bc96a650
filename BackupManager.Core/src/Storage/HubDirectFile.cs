namespace BackupManager.Core.Storage;

/// <summary>Файл в ответе центра отчётов (<c>/direct/v1/list</c> и <c>info</c>).</summary>
public sealed record HubDirectFile
{
    public string Name { get; init; } = string.Empty;

    public string FullPath { get; init; } = string.Empty;

    public long SizeBytes { get; init; }

    public DateTimeOffset? LastModifiedUtc { get; init; }
}
