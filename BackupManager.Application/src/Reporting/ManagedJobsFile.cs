namespace BackupManager.Application.Reporting;

/// <summary>Файл заданий от центра (<c>*.jobs.json</c>): JSON <see cref="ManagedJobsPayload"/> и подпись центра.</summary>
public sealed record ManagedJobsFile
{
    public int SchemaVersion { get; init; }
    public string Payload { get; init; } = string.Empty;
    /// <summary>Подпись UTF-8 байтов <see cref="Payload"/> сертификатом центра, Base64.</summary>
    public string? Signature { get; init; }
}
