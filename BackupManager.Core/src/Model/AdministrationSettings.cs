namespace BackupManager.Core.Model;

/// <summary>Вход администратора программы. Пароль и код восстановления хранятся только хешами.</summary>
public sealed record AdministrationSettings
{
    public string Login { get; init; } = "admin";
    /// <summary>Хеш пароля; null — свой пароль не задан (заводской не действует).</summary>
    public string? PasswordHash { get; init; }
    public string? RecoveryCodeHash { get; init; }
    /// <summary>Новый код восстановления, ещё не показанный администратору.</summary>
    public string? PendingRecoveryCode { get; init; }
}
