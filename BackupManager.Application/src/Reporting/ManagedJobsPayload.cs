using BackupManager.Core.Model;

namespace BackupManager.Application.Reporting;

/// <summary>Задания центра для одной машины и их пароли, зашифрованные для её ключа.</summary>
public sealed record ManagedJobsPayload
{
    public long Serial { get; init; }
    public string MachineKeyTag { get; init; } = string.Empty;
    public IReadOnlyList<BackupJob> Jobs { get; init; } = [];
    public IReadOnlyList<ManagedJobSecret> Secrets { get; init; } = [];
}
