using System.Security.Cryptography;

namespace BackupManager.Core.Storage;

/// <summary>
/// Код подключения к центру отчётов: <c>HUB1.</c> и Base64Url от закрепления ключа центра (10 байт)
/// и секрета доступа (16–64 байта). Закрепление — первые 10 байт SHA-256 от открытого ключа (SPKI).
/// </summary>
public static class HubConnectionCode
{
    private const string Prefix = "HUB1.";
    private const int PinLength = 10;

    /// <summary>null — код разобран; иначе причина отказа.</summary>
    public static string? TryParse(string? code, out byte[] bearer, out byte[] pin)
    {
        bearer = [];
        pin = [];
        var text = code?.Trim() ?? string.Empty;
        if (text.Length == 0)
            return "код пуст";
        if (!text.StartsWith(Prefix, StringComparison.Ordinal))
            return $"код должен начинаться с «{Prefix}»";
        byte[] data;
        try
        {
            data = Convert.FromBase64String(ToBase64(text[Prefix.Length..]));
        }
        catch (FormatException)
        {
            return "код повреждён: лишние знаки";
        }

        if (data.Length < PinLength + 16 || data.Length > PinLength + 64)
            return "код повреждён: неверная длина";
        pin = data[..PinLength];
        bearer = data[PinLength..];
        return null;
    }

    /// <summary>Значение заголовка Authorization: Bearer.</summary>
    public static string BearerOf(byte[] bearer) =>
        Convert.ToBase64String(bearer).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Закрепление ключа сертификата центра по его SPKI.</summary>
    public static byte[] PinOf(byte[] subjectPublicKeyInfo) => SHA256.HashData(subjectPublicKeyInfo)[..PinLength];

    private static string ToBase64(string base64Url)
    {
        var text = base64Url.Replace('-', '+').Replace('_', '/');
        return text + new string('=', (4 - text.Length % 4) % 4);
    }
}
