namespace BackupManager.Application.Reporting;

/// <summary>Подписанное ключом машины состояние заданий (<c>*.jobs-state.json</c>).</summary>
public sealed record MachineJobsStateFile
{
    /// <summary>JSON <see cref="MachineJobsState"/>.</summary>
    public string Payload { get; init; } = string.Empty;
    public string PublicKey { get; init; } = string.Empty;
    public string Signature { get; init; } = string.Empty;
}
