namespace BackupManager.Application.Reporting;

/// <summary>Пароль задания центра, зашифрованный <see cref="MachineSecretBox"/>.</summary>
public sealed record ManagedJobSecret
{
    public string SecretId { get; init; } = string.Empty;
    public string Sealed { get; init; } = string.Empty;
}
