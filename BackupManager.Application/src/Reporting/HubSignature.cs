/*
 * Verifies hub signatures over raw bytes with whichever public key the certificate holds, trying
 * RSA first and then ECDSA.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BackupManager.Application.Reporting;

/// <summary>Проверка подписи сертификатом центра: RSA (PKCS#1) или ECDSA, SHA-256.</summary>
internal static class HubSignature
{
    public static bool Verify(byte[] data, byte[] signature, X509Certificate2 authority)
    {
        try
        {
            // Any CryptographicException while reading the key or verifying becomes false.
            using var rsa = authority.GetRSAPublicKey();
            if (rsa is not null)
                return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var ecdsa = authority.GetECDsaPublicKey();
            // Reached only without an RSA key; a certificate with neither key gives false.
            return ecdsa is not null && ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }
}
