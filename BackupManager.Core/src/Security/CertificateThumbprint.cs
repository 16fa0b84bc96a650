using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BackupManager.Core.Security;

/// <summary>Отпечаток сертификата: SHA-256 в шестнадцатеричном виде, заглавными, без разделителей.</summary>
public static class CertificateThumbprint
{
    /// <summary>Приводит введённый отпечаток к виду хранения; null — пусто или не отпечаток SHA-256.</summary>
    public static string? Normalize(string? thumbprint)
    {
        if (string.IsNullOrWhiteSpace(thumbprint))
            return null;
        var hex = new string(thumbprint.Where(c => !char.IsWhiteSpace(c) && c is not (':' or '-')).ToArray()).ToUpperInvariant();
        return hex.Length == 64 && hex.All(Uri.IsHexDigit) ? hex : null;
    }

    public static string Compute(X509Certificate certificate) =>
        Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData()));

    public static bool Matches(string? expected, string? actual) =>
        Normalize(expected) is { } left && string.Equals(left, Normalize(actual), StringComparison.Ordinal);

    /// <summary>Пары знаков через двоеточие; не отпечаток — как есть.</summary>
    public static string ForDisplay(string? thumbprint) =>
        Normalize(thumbprint) is { } hex
            ? string.Join(':', Enumerable.Range(0, hex.Length / 2).Select(i => hex.Substring(i * 2, 2)))
            : thumbprint?.Trim() ?? string.Empty;
}
