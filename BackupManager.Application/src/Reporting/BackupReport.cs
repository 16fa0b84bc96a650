using BackupManager.Core.Model;

namespace BackupManager.Application.Reporting;

/// <summary>Отчёт центру о запуске или событии; подписывается ключом машины.</summary>
public sealed record BackupReport
{
    public Guid ReportId { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; }
    public ReportKind Kind { get; init; }
    public string? ClientName { get; init; }
    public string MachineName { get; init; } = string.Empty;
    public string AppVersion { get; init; } = string.Empty;

    public Guid? JobId { get; init; }
    public string? JobName { get; init; }
    public Guid? RunId { get; init; }
    public Guid? BackupId { get; init; }
    public DateTimeOffset? StartedAtUtc { get; init; }
    public DateTimeOffset CompletedAtUtc { get; init; }
    public BackupStatus Status { get; init; }

    public BackupType? BackupType { get; init; }
    public long FileCount { get; init; }
    public long TotalBytes { get; init; }
    public long ArchiveSizeBytes { get; init; }
    public string? ArchiveFileName { get; init; }
    public string? RemotePath { get; init; }
    public string? ArchiveSha256 { get; init; }
    public int BackupsKept { get; init; }
    public long StoredBytes { get; init; }

    public int AttemptsMade { get; init; }
    public ErrorCategory? ErrorCategory { get; init; }
    public string? ErrorMessage { get; init; }
    public string? TechnicalDetails { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = [];

    /// <summary>Хранилища задания, <c>host:port</c> через запятую.</summary>
    public string? StorageHost { get; init; }
    public TimeSpan ExpectedInterval { get; init; }

    /// <summary>Задания того же клиента; <c>null</c> — список не приложен.</summary>
    public IReadOnlyList<ReportedJob>? Jobs { get; init; }

    /// <summary>Открытый ключ машины (Base64 SPKI), которым подписан отчёт.</summary>
    public string? PublicKey { get; init; }
    /// <summary>Подпись отчёта без списка заданий.</summary>
    public string? Signature { get; init; }
    /// <summary>Подпись списка заданий.</summary>
    public string? JobsSignature { get; init; }

    /// <summary>Имя файла в папке отчётов: время, машина и номер отчёта.</summary>
    public string BuildFileName() => $"{CreatedAtUtc.UtcDateTime:yyyyMMdd-HHmmss}_{ReportFiles.Safe(MachineName)}_{ReportId:N}.report.json";
}
