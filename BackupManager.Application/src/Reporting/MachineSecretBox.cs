using System.Security.Cryptography;
using System.Text;

namespace BackupManager.Application.Reporting;

/// <summary>
/// Пароли, зашифрованные центром для ключа этой машины. Формат (Base64): ключ AES-256,
/// зашифрованный RSA-OAEP-SHA256 (длина ключа RSA), затем nonce 12 байт, тег 16 байт и
/// шифротекст AES-GCM; контекст (пароль и метка ключа) — связанные данные.
/// </summary>
public static class MachineSecretBox
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static string Context(string secretId, string keyTag) => $"{secretId}|{keyTag}";

    /// <summary>Расшифровывает; чужой ключ, другой контекст или порча — <see cref="CryptographicException"/>.</summary>
    public static string Open(string sealedValue, RSA key, string context)
    {
        byte[] box;
        try
        {
            box = Convert.FromBase64String(sealedValue);
        }
        catch (FormatException error)
        {
            throw new CryptographicException("Зашифрованный пароль не в Base64.", error);
        }

        var keySize = key.KeySize / 8;
        if (box.Length < keySize + NonceSize + TagSize)
            throw new CryptographicException("Зашифрованный пароль короче заголовка.");

        var aesKey = key.Decrypt(box.AsSpan(0, keySize).ToArray(), RSAEncryptionPadding.OaepSHA256);
        try
        {
            var nonce = box.AsSpan(keySize, NonceSize);
            var tag = box.AsSpan(keySize + NonceSize, TagSize);
            var cipher = box.AsSpan(keySize + NonceSize + TagSize);
            var plain = new byte[cipher.Length];
            using var aes = new AesGcm(aesKey, TagSize);
            aes.Decrypt(nonce, cipher, tag, plain, Encoding.UTF8.GetBytes(context));
            return Encoding.UTF8.GetString(plain);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(aesKey);
        }
    }
}
