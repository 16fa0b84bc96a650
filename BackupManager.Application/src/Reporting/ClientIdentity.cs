using System.Security.Cryptography;

namespace BackupManager.Application.Reporting;

/// <summary>
/// Паспорт машины, выданный центром (<c>*.identity.json</c>): какой открытый ключ центр
/// признал за этой машиной и до какого времени.
/// </summary>
public sealed record ClientIdentity
{
    /// <summary>Открытый ключ машины, Base64 SPKI.</summary>
    public string PublicKey { get; init; } = string.Empty;
    public DateTimeOffset ExpiresAtUtc { get; init; }

    /// <summary>Короткая метка ключа: первые 8 байт SHA-256 от SPKI, строчным hex.</summary>
    public static string KeyTag(string publicKeyB64)
        => Convert.ToHexStringLower(SHA256.HashData(Convert.FromBase64String(publicKeyB64)).AsSpan(0, 8));

    /// <summary>Имя файла этой машины в папке отчётов: <c>{машина}_{метка}{suffix}</c>.</summary>
    public static string FileNameFor(string machineName, string publicKeyB64, string suffix)
        => $"{ReportFiles.Safe(machineName)}_{KeyTag(publicKeyB64)}{suffix}";
}
