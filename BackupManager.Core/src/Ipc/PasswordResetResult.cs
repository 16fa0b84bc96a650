namespace BackupManager.Core.Ipc;

/// <summary>Итог сброса пароля; при успехе — новый код восстановления.</summary>
public sealed record PasswordResetResult(bool Succeeded, string Message, string? RecoveryCode);
