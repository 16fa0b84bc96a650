namespace BackupManager.Core.Model;

/// <summary>Отчёты в центр.</summary>
public sealed record ReportingSettings
{
    public bool Enabled { get; init; }
    public ReportDestination Destination { get; init; }
    /// <summary>Отдельное хранилище отчётов, если <see cref="Destination"/> — оно.</summary>
    public StorageTarget? DedicatedStorage { get; init; }
    /// <summary>Если отдельное хранилище недоступно — выкладывать в хранилище задания.</summary>
    public bool FallbackToJobStorage { get; init; } = true;
    /// <summary>Центр может добавлять и менять задания.</summary>
    public bool AllowHubJobManagement { get; init; }
    /// <summary>Отпечаток сертификата центра, которым подписаны задания, введённый вручную.</summary>
    public string? HubJobsThumbprint { get; init; }
    /// <summary>Отпечаток сертификата центра, запомненный при первой встрече.</summary>
    public string? HubCertificateThumbprint { get; init; }
    /// <summary>Сколько хранить неотправленные отчёты.</summary>
    public TimeSpan OutboxRetention { get; init; } = TimeSpan.FromDays(30);
}
