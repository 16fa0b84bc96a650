/*
 * Stores each secret as one file in the secrets directory, encrypted with Windows DPAPI in machine
 * scope plus a fixed entropy value. The constructor creates the directory and runs icacls to
 * restrict it before any read or write; failures there are only logged. GetPath maps every secret
 * id to the same file name for all four operations, so get, set, delete and exists always agree on
 * which file they touch. A blob that will not decrypt surfaces as a ConfigurationException that
 * asks the user to enter the secret again.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Errors;
using Microsoft.Extensions.Logging;

namespace BackupManager.Infrastructure.Security;

/// <summary>
/// Windows DPAPI implementation. Secrets are encrypted with the machine scope; access to them
/// is confined by the secrets directory ACL (<c>SYSTEM</c> and <c>Administrators</c>).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiSecretStore : ISecretStore
{
    // Entropy ties the encrypted blob to this application; it does not need to be secret.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BackupManager.SecretStore.v1");

    private readonly string _directory;
    private readonly ILogger<DpapiSecretStore> _logger;

    public DpapiSecretStore(IAppPaths paths, ILogger<DpapiSecretStore> logger)
    {
        _directory = paths.SecretsDirectory;
        _logger = logger;
        Directory.CreateDirectory(_directory);
        // Runs synchronously in the constructor and starts an external process; any failure is
        // logged, so the store is still created with the directory ACL left unchanged.
        RestrictDirectoryAccess();
    }

    public async Task<string?> GetAsync(string secretId, CancellationToken cancellationToken)
    {
        var path = GetPath(secretId);
        // A missing file returns null instead of throwing, so callers can tell a secret that was
        // never set apart from one that cannot be read.
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var protectedBytes = await File.ReadAllBytesAsync(path, cancellationToken);
            // In LocalMachine scope any account on this machine can decrypt the blob, so the
            // directory ACL is what limits access to it.
            var clearBytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(clearBytes);
        }
        catch (CryptographicException e)
        {
            // DPAPI fails deterministically on a blob it did not encrypt, and retrying cannot help.
            throw new ConfigurationException(
                "Сохранённый секрет не удалось расшифровать. Введите пароль или токен заново в настройках.",
                $"Расшифровка «{path}» не удалась: {e.GetType().Name}: {e.Message}", e);
        }
    }

    public async Task SetAsync(string secretId, string secretValue, CancellationToken cancellationToken)
    {
        var path = GetPath(secretId);
        var clearBytes = Encoding.UTF8.GetBytes(secretValue);
        // Encryption happens before the disk is touched, so a Protect failure leaves any existing
        // file for this id unchanged.
        var protectedBytes = ProtectedData.Protect(clearBytes, Entropy, DataProtectionScope.LocalMachine);

        // Recreated here because the directory may have been removed since construction.
        Directory.CreateDirectory(_directory);
        // An existing file is overwritten, so setting an id again replaces its secret.
        await File.WriteAllBytesAsync(path, protectedBytes, cancellationToken);
        _logger.LogInformation("Секрет «{SecretId}» сохранён", secretId);
    }

    public Task DeleteAsync(string secretId, CancellationToken cancellationToken)
    {
        var path = GetPath(secretId);
        // Deleting an id that has no file does nothing and logs nothing.
        if (File.Exists(path))
        {
            File.Delete(path);
            _logger.LogInformation("Секрет «{SecretId}» удалён", secretId);
        }

        return Task.CompletedTask;
    }

    public Task<bool> ExistsAsync(string secretId, CancellationToken cancellationToken)
        => Task.FromResult(File.Exists(GetPath(secretId)));

    private string GetPath(string secretId)
    {
        // Lowercase hex of SHA-256 over the UTF-8 id is always 64 characters, so ids containing
        // separators or characters invalid in file names still give a valid name; ids that differ
        // only in case map to different files.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secretId))).ToLowerInvariant();
        return Path.Combine(_directory, hash + ".secret");
    }

    /// <summary>
    /// Restricts the directory to <c>SYSTEM</c> and <c>Administrators</c> with inheritance cut,
    /// using <c>icacls</c>.
    /// </summary>
    private void RestrictDirectoryAccess()
    {
        // Every failure in this step, including icacls not being found or a timeout, is caught and
        // logged as a warning.
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "icacls",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // ArgumentList passes each item as a separate argument, so a directory path containing
            // spaces reaches icacls intact.
            startInfo.ArgumentList.Add(_directory);
            // Removing inherited entries leaves only the explicit grants below.
            startInfo.ArgumentList.Add("/inheritance:r");
            // /grant:r replaces existing explicit grants for the SID, and (OI)(CI) pass full
            // control on to new files and subfolders, including later .secret files.
            startInfo.ArgumentList.Add("/grant:r");
            // The leading * makes icacls read a SID, which does not depend on localized account
            // names.
            startInfo.ArgumentList.Add("*S-1-5-18:(OI)(CI)F");
            startInfo.ArgumentList.Add("/grant:r");
            startInfo.ArgumentList.Add("*S-1-5-32-544:(OI)(CI)F");

            // Process.Start returns null when no new process was started.
            using var process = Process.Start(startInfo);

            if (process is null)
            {
                _logger.LogWarning("Не удалось запустить icacls для ограничения доступа к каталогу секретов");
                return;
            }

            // The wait is capped at ten seconds; if icacls is still running, reading ExitCode
            // throws and the catch below logs it.
            process.WaitForExit(10_000);
            if (process.ExitCode != 0)
            {
                _logger.LogWarning(
                    "icacls завершился с кодом {ExitCode}: {Error}",
                    process.ExitCode, process.StandardError.ReadToEnd().Trim());
            }
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Не удалось ограничить доступ к каталогу секретов {Path}", _directory);
        }
    }
}
