/*
 * Keeps each secret as an AES-GCM encrypted file, using one 256-bit key stored in a ".key" file in
 * the same directory and created on first use. The key is loaded once and cached, and a semaphore
 * makes sure concurrent first callers read or create only one key. SetAsync writes each blob as
 * nonce (12 bytes), then tag (16), then ciphertext, and GetAsync splits it at the same offsets, so
 * the two must change together. Outside Windows the key and secret files are set to owner
 * read/write only. If the key file is replaced or lost, every existing secret fails to decrypt
 * with a ConfigurationException.
 */
using System.Security.Cryptography;
using System.Text;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Errors;
using Microsoft.Extensions.Logging;

namespace BackupManager.Infrastructure.Security;

/// <summary>
/// Portable fallback implementation for non-Windows development environments.
/// Secrets are encrypted with AES-GCM; the key is stored in a local file with
/// restricted permissions. This is <b>not</b> a substitute for DPAPI on Windows.
/// </summary>
public sealed class FileSecretStore : ISecretStore
{
    /// <summary>
    /// Cannot collide with a secret file, because GetPath names always end in ".secret".
    /// </summary>
    private const string KeyFileName = ".key";

    private readonly string _directory;
    private readonly ILogger<FileSecretStore> _logger;
    /// <summary>
    /// Guards only loading and creating the key; secret file reads and writes are not serialized.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Null until the first GetKeyAsync call, and then the same array is reused for the lifetime of
    /// the store.
    /// </summary>
    private byte[]? _key;

    public FileSecretStore(IAppPaths paths, ILogger<FileSecretStore> logger)
    {
        _directory = paths.SecretsDirectory;
        _logger = logger;
        Directory.CreateDirectory(_directory);
    }

    public async Task<string?> GetAsync(string secretId, CancellationToken cancellationToken)
    {
        var path = GetPath(secretId);
        if (!File.Exists(path))
        {
            return null;
        }

        // If the key file is missing, a new key is created here, and the existing secret then
        // fails to decrypt below.
        var key = await GetKeyAsync(cancellationToken);
        var blob = await File.ReadAllBytesAsync(path, cancellationToken);
        try
        {
            // Offsets mirror SetAsync. A blob shorter than 28 bytes throws
            // ArgumentOutOfRangeException, which is caught below. A 28-byte blob has an empty
            // ciphertext and decrypts to "".
            var nonce = blob.AsSpan(0, 12).ToArray();
            var tag = blob.AsSpan(12, 16).ToArray();
            var cipher = blob.AsSpan(28).ToArray();
            var plain = new byte[cipher.Length];

            using var aes = new AesGcm(key, 16);
            // Decrypt checks the tag first, so a wrong key or any altered byte throws
            // CryptographicException and yields no plaintext.
            aes.Decrypt(nonce, cipher, tag, plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception e) when (e is CryptographicException or ArgumentOutOfRangeException)
        {
            // A corrupted or truncated blob is reported as a configuration error, not an unknown failure.
            throw new ConfigurationException(
                "Сохранённый секрет не удалось расшифровать. Введите пароль или токен заново в настройках.",
                $"Расшифровка «{path}» не удалась: {e.GetType().Name}: {e.Message}", e);
        }
    }

    public async Task SetAsync(string secretId, string secretValue, CancellationToken cancellationToken)
    {
        var key = await GetKeyAsync(cancellationToken);
        var plain = Encoding.UTF8.GetBytes(secretValue);
        // A fresh random nonce is drawn for every write, because GCM must not reuse a nonce under
        // the same key.
        var nonce = RandomNumberGenerator.GetBytes(12);
        // GCM ciphertext is the same length as the plaintext: a 10-byte secret gives a 12 + 16 +
        // 10 = 38-byte file.
        var cipher = new byte[plain.Length];
        var tag = new byte[16];

        using (var aes = new AesGcm(key, 16))
        {
            aes.Encrypt(nonce, plain, cipher, tag);
        }

        var blob = new byte[nonce.Length + tag.Length + cipher.Length];
        nonce.CopyTo(blob, 0);
        tag.CopyTo(blob, nonce.Length);
        cipher.CopyTo(blob, nonce.Length + tag.Length);

        await File.WriteAllBytesAsync(GetPath(secretId), blob, cancellationToken);
        // The owner-only mode is applied again on every save of the file.
        RestrictFileAccess(GetPath(secretId));
        _logger.LogInformation("Секрет «{SecretId}» сохранён", secretId);
    }

    public Task DeleteAsync(string secretId, CancellationToken cancellationToken)
    {
        var path = GetPath(secretId);
        // Deleting an id that has no file does nothing.
        if (File.Exists(path))
        {
            File.Delete(path);
        }

        return Task.CompletedTask;
    }

    public Task<bool> ExistsAsync(string secretId, CancellationToken cancellationToken)
        => Task.FromResult(File.Exists(GetPath(secretId)));

    private async Task<byte[]> GetKeyAsync(CancellationToken cancellationToken)
    {
        // After the first load this fast path returns without taking the semaphore.
        if (_key is not null)
        {
            return _key;
        }

        await _lock.WaitAsync(cancellationToken);
        try
        {
            // Checked again under the lock because another caller may have loaded or created the
            // key while this one waited; without this check, a second key could overwrite the
            // first.
            if (_key is not null)
            {
                return _key;
            }

            var keyPath = Path.Combine(_directory, KeyFileName);
            if (File.Exists(keyPath))
            {
                _key = await File.ReadAllBytesAsync(keyPath, cancellationToken);
            }
            else
            {
                // 32 random bytes select AES-256.
                _key = RandomNumberGenerator.GetBytes(32);
                await File.WriteAllBytesAsync(keyPath, _key, cancellationToken);
                RestrictFileAccess(keyPath);
            }

            return _key;
        }
        finally
        {
            // Released in finally so that an I/O failure or cancellation does not leave later
            // callers blocked forever.
            _lock.Release();
        }
    }

    private void RestrictFileAccess(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            // Unix file modes do not apply on Windows.
            return;
        }

        try
        {
            // Owner read and write only, which is mode 0600.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // The secret file is already written at this point; only its permissions stay
            // unchanged.
            _logger.LogWarning(e, "Не удалось ограничить права на файл секрета {Path}", path);
        }
    }

    private string GetPath(string secretId)
    {
        // Uses the same id-to-name mapping as the DPAPI store, but the blob format differs, so
        // files cannot be read across the two stores.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secretId))).ToLowerInvariant();
        return Path.Combine(_directory, hash + ".secret");
    }
}
