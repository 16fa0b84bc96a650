using BackupManager.Core.Errors;
using BackupManager.Core.Ipc;
using BackupManager.Core.Model;
using BackupManager.Core.Security;
using Microsoft.Extensions.Logging;

namespace BackupManager.Service;

/// <summary>
/// Пароль администратора программы и код восстановления: хранятся хешами в <see cref="AppSettings.Administration"/>.
/// Заводской пароль не действует — первый пароль задаёт администратор ОС.
/// </summary>
public sealed partial class BackupManagerService
{
    /// <summary>
    /// Shared by change and reset. Change throws on a shorter password, while reset returns a
    /// refusal.
    /// </summary>
    public const int MinPasswordLength = 8;

    public async Task<bool> VerifyAdminPasswordAsync(string login, string password, CancellationToken cancellationToken)
    {
        var administration = (await settings.GetAsync(cancellationToken)).Administration;
        return IsValid(administration, login, password);
    }

    /// <summary>false — текущий пароль неверен. Если кода восстановления ещё нет, он создаётся и ждёт показа.</summary>
    public async Task<bool> ChangeAdminPasswordAsync(string login, string currentPassword, string newPassword, CancellationToken cancellationToken)
    {
        EnsureStrong(newPassword);
        var changed = false;
        // The current password is checked inside the update, under the settings lock. Two
        // concurrent changes therefore can't both pass against the same old hash.
        await UpdateAdministrationAsync(administration =>
        {
            // A wrong password leaves the settings as they were, and changed stays false.
            if (!IsValid(administration, login, currentPassword))
                return administration;
            changed = true;
            // A recovery code is made only when none exists yet. Its plain text waits in
            // PendingRecoveryCode until TakeRecoveryCodeAsync hands it out once.
            var code = administration.RecoveryCodeHash is null ? AdminPassword.NewRecoveryCode() : null;
            return administration with
            {
                PasswordHash = AdminPassword.Hash(newPassword),
                RecoveryCodeHash = code is null ? administration.RecoveryCodeHash : AdminPassword.Hash(code),
                PendingRecoveryCode = code ?? administration.PendingRecoveryCode,
            };
        }, cancellationToken);
        if (changed)
            logger.LogInformation("Пароль администратора программы изменён");
        return changed;
    }

    /// <summary>
    /// Сброс: администратору ОС — сразу, иначе — по коду восстановления. Ключ сброса производителя здесь
    /// проверить нечем: ключа проверки в программе нет, поэтому такой сброс отклоняется.
    /// </summary>
    public async Task<PasswordResetResult> ResetAdminPasswordAsync(PasswordResetRequest request, CancellationToken cancellationToken)
    {
        if (request.NewPassword.Length < MinPasswordLength)
            return new PasswordResetResult(false, $"Пароль должен быть не короче {MinPasswordLength} символов.", null);

        string? refusal = null;
        // The code is created outside the update, so the same plain value is hashed and returned.
        // On refusal it is discarded.
        var code = AdminPassword.NewRecoveryCode();
        await UpdateAdministrationAsync(administration =>
        {
            // The entered code is trimmed and upper-cased, so case and surrounding spaces don't
            // matter. A reset key on its own never passes; it only changes the refusal text.
            if (!request.ByWindowsAdministrator && !AdminPassword.Verify(request.RecoveryCode?.Trim().ToUpperInvariant(), administration.RecoveryCodeHash))
            {
                refusal = string.IsNullOrWhiteSpace(request.ResetKey)
                    ? "Код восстановления неверен."
                    : "Ключ сброса не принят: в этой установке его нечем проверить. Сбросьте пароль от имени администратора Windows или кодом восстановления.";
                return administration;
            }

            // A blank login keeps the stored one. Every successful reset issues a new recovery
            // code, which voids the old one. Any pending code is cleared, since the new code is
            // returned directly.
            return administration with
            {
                Login = string.IsNullOrWhiteSpace(request.Login) ? administration.Login : request.Login.Trim(),
                PasswordHash = AdminPassword.Hash(request.NewPassword),
                RecoveryCodeHash = AdminPassword.Hash(code),
                PendingRecoveryCode = null,
            };
        }, cancellationToken);

        if (refusal is not null)
        {
            logger.LogWarning("Сброс пароля администратора отклонён: {Reason}", refusal);
            return new PasswordResetResult(false, refusal, null);
        }

        logger.LogInformation("Пароль администратора программы задан заново ({Way})",
            request.ByWindowsAdministrator ? "администратор Windows" : "код восстановления");
        return new PasswordResetResult(true, "Пароль администратора задан. Сохраните новый код восстановления.", code);
    }

    /// <summary>Ожидающий показа код — один раз; дальше пусто.</summary>
    public async Task<string> TakeRecoveryCodeAsync(CancellationToken cancellationToken)
    {
        string? pending = null;
        await UpdateAdministrationAsync(administration =>
        {
            pending = administration.PendingRecoveryCode;
            // Settings are rewritten with the pending code cleared, so a second call returns
            // empty.
            return pending is null ? administration : administration with { PendingRecoveryCode = null };
        }, cancellationToken);
        return pending ?? string.Empty;
    }

    /// <summary>Новый код восстановления; прежний перестаёт действовать.</summary>
    public async Task<string> RenewRecoveryCodeAsync(CancellationToken cancellationToken)
    {
        var code = AdminPassword.NewRecoveryCode();
        await UpdateAdministrationAsync(administration => administration with
        {
            RecoveryCodeHash = AdminPassword.Hash(code),
            PendingRecoveryCode = null,
        }, cancellationToken);
        logger.LogInformation("Код восстановления пароля администратора обновлён");
        return code;
    }

    /// <summary>
    /// While the initial password is in place, nothing validates. The login is trimmed and compared
    /// case-insensitively; the stored login is not trimmed.
    /// </summary>
    private static bool IsValid(AdministrationSettings administration, string login, string password) =>
        !AdminPassword.IsInitialPassword(administration)
        && string.Equals(login?.Trim(), administration.Login, StringComparison.OrdinalIgnoreCase)
        && AdminPassword.Verify(password, administration.PasswordHash);

    private static void EnsureStrong(string password)
    {
        if (string.IsNullOrEmpty(password) || password.Length < MinPasswordLength)
            throw new ConfigurationException($"Пароль должен быть не короче {MinPasswordLength} символов.",
                "Новый пароль администратора короче допустимого.");
    }

    /// <summary>
    /// Goes through UpdateSettingsAsync, so admin changes and other settings writes share one lock.
    /// </summary>
    private Task UpdateAdministrationAsync(Func<AdministrationSettings, AdministrationSettings> change, CancellationToken cancellationToken) =>
        UpdateSettingsAsync(s => s with { Administration = change(s.Administration) }, cancellationToken);
}
