using System.Security.Cryptography;

namespace BackupManager.Application.Updates;

/// <summary>
/// Ключи, которым доверяется подпись манифеста обновлений: открытые ключи (Base64 SPKI, RSA или ECDSA)
/// из настроек службы. Ключ называется меткой — первые 8 байт SHA-256 от SPKI, строчным hex.
/// </summary>
public sealed class UpdateTrust
{
    private readonly Dictionary<string, byte[]> _keys = new(StringComparer.OrdinalIgnoreCase);

    public UpdateTrust(IEnumerable<string> publicKeys)
    {
        foreach (var text in publicKeys.Where(k => !string.IsNullOrWhiteSpace(k)))
        {
            var spki = Convert.FromBase64String(text.Trim());
            _keys[Convert.ToHexStringLower(SHA256.HashData(spki).AsSpan(0, 8))] = spki;
        }
    }

    public bool IsEmpty => _keys.Count == 0;

    /// <summary>Метка доверенного ключа, которым сделана подпись, или <c>null</c>.</summary>
    public string? FindSigner(byte[] data, byte[] signature)
    {
        foreach (var (keyId, spki) in _keys)
        {
            if (Verifies(spki, data, signature))
                return keyId;
        }
        return null;
    }

    private static bool Verifies(byte[] spki, byte[] data, byte[] signature)
    {
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(spki, out _);
            return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (CryptographicException)
        {
        }

        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(spki, out _);
            return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }
}
