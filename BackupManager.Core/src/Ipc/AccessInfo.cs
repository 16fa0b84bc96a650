namespace BackupManager.Core.Ipc;

/// <summary>Права сеанса окна: администратор ли, чем подтверждено и до какого времени (для входа паролем).</summary>
public sealed record AccessInfo
{
    public bool IsAdministrator { get; init; }
    public AccessSource Source { get; init; }
    public DateTimeOffset? ExpiresAtUtc { get; init; }
}
