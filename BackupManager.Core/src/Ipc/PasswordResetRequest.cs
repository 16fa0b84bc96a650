namespace BackupManager.Core.Ipc;

/// <summary>Сброс пароля администратора программы: кодом восстановления, ключом сброса или администратором Windows.</summary>
public sealed record PasswordResetRequest
{
    public string Login { get; init; } = string.Empty;
    public string NewPassword { get; init; } = string.Empty;
    public string? RecoveryCode { get; init; }
    /// <summary>Ключ сброса от изготовителя («RP1.…»).</summary>
    public string? ResetKey { get; init; }
    /// <summary>Ставит служба по сеансу подключения; присланное окном значение не учитывается.</summary>
    public bool ByWindowsAdministrator { get; init; }
}
