/*
 * Checks a signed update manifest and turns the entry for one product into an update offer. Read
 * parses the outer envelope, then parses the inner payload from its string. It requires at least
 * one trusted key, verifies the Base64 signature over the payload's UTF-8 bytes through
 * UpdateTrust.FindSigner, and rejects an expired payload. It then picks the product entry by
 * case-insensitive name and validates its fields. Every failure becomes an UpdateException whose
 * message names the manifest address, and version text goes through UpdateVersions for parsing and
 * formatting.
 */
using System.Text;
using System.Text.Json;
using BackupManager.Core;
using BackupManager.Core.Updates;

namespace BackupManager.Application.Updates;

/// <summary>
/// Разбор подписанного манифеста обновлений:
/// <c>{"payload": "&lt;JSON&gt;", "signature": "&lt;Base64&gt;"}</c>, где payload —
/// <c>{"expiresAtUtc": …, "products": [{"product", "version", "releaseDate", "fileName", "url", "sizeBytes", "sha256"}]}</c>,
/// подписанный одним из ключей <see cref="UpdateTrust"/> (SHA-256) по UTF-8 байтам payload.
/// </summary>
public static class UpdateManifestReader
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property matching, so "expiresAtUtc" binds to
    /// ExpiresAtUtc and "sha256" binds to Sha256.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <exception cref="UpdateException">Манифест не разобран, не подписан доверенным ключом, устарел или в нём нет продукта.</exception>
    public static UpdateOffer Read(string manifestText, SiteProduct product, UpdateTrust trust, string address, DateTimeOffset now)
    {
        // Declared outside the try so both stay assigned after it, since the catch always throws.
        Envelope envelope;
        Payload payload;
        try
        {
            // Deserialize yields null for a JSON null literal; turning that into a JsonException
            // lets the single catch below report it.
            envelope = JsonSerializer.Deserialize<Envelope>(manifestText, Json) ?? throw new JsonException("пустой манифест");
            // A missing or empty field is treated like malformed JSON and goes through the same
            // wrapper.
            if (string.IsNullOrEmpty(envelope.Payload) || string.IsNullOrEmpty(envelope.Signature))
                throw new JsonException("нет payload или signature");
            // The payload arrives as a JSON string and is parsed a second time, while its text
            // stays in envelope.Payload for the signature check.
            payload = JsonSerializer.Deserialize<Payload>(envelope.Payload, Json) ?? throw new JsonException("пустой payload");
        }
        catch (JsonException ex)
        {
            // Only JsonException is caught here; the message carries the parser's reason or one of
            // the reasons thrown above.
            throw new UpdateException($"Манифест обновлений {address} не разобран: {ex.Message}", ex);
        }

        // With no keys, FindSigner would return null and the manifest would look untrusted, so
        // this case gets its own message pointing at the settings.
        if (trust.IsEmpty)
            throw new UpdateException($"Манифест обновлений {address} не проверен: в настройках службы нет ни одного доверенного ключа.", null);

        byte[] signature;
        try
        {
            // FromBase64String throws FormatException on malformed text, and that is mapped to a
            // separate message.
            signature = Convert.FromBase64String(envelope.Signature);
        }
        catch (FormatException ex)
        {
            throw new UpdateException($"Подпись манифеста обновлений {address} не в Base64.", ex);
        }

        // The signature covers the exact payload string taken from the envelope, not a
        // re-serialization; the returned key label becomes SignedBy.
        var signedBy = trust.FindSigner(Encoding.UTF8.GetBytes(envelope.Payload), signature)
            ?? throw new UpdateException($"Манифест обновлений {address} подписан не доверенным ключом: обновление не предлагается.", null);

        // A payload without expiresAtUtc never expires; an expiry equal to now still passes, and
        // one tick earlier fails.
        if (payload.ExpiresAtUtc is { } expires && expires < now)
            throw new UpdateException($"Манифест обновлений {address} устарел ({expires:dd.MM.yyyy}): сайт отдаёт старую копию.", null);

        var name = product.ToString();
        // A null products list and a missing name both end in the exception, and with duplicates
        // the first match wins.
        var entry = payload.Products?.FirstOrDefault(p => string.Equals(p.Product, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new UpdateException($"В манифесте обновлений {address} нет продукта {name}.", null);

        var version = UpdateVersions.Parse(entry.Version);
        // The || chain short-circuits, so getting past the if means every test ran and failed;
        // that is what leaves url and sha assigned for use below.
        if (version is null || string.IsNullOrWhiteSpace(entry.FileName) || entry.FileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || !Uri.TryCreate(entry.Url, UriKind.Absolute, out var url) || entry.SizeBytes <= 0
            || entry.Sha256 is not { Length: 64 } sha || !sha.All(Uri.IsHexDigit))
        {
            // One message covers every field fault: the version, the file name, the URL, a size of
            // zero or less, or a hash that is not 64 hex digits.
            throw new UpdateException($"Запись {name} в манифесте обновлений {address} неполная или неверная.", null);
        }

        return new UpdateOffer
        {
            Version = version,
            VersionText = UpdateVersions.Format(version),
            ReleaseDate = entry.ReleaseDate,
            SignedBy = signedBy,
            SizeBytes = entry.SizeBytes,
            FileName = entry.FileName,
            InstallerUrl = url,
            // Lower case: the downloaded file's hash is compared ordinally in lower case.
            Sha256 = sha.ToLowerInvariant()
        };
    }

    /// <summary>
    /// Both fields are nullable so that an absent field reaches the explicit check instead of
    /// failing inside the serializer.
    /// </summary>
    private sealed record Envelope(string? Payload, string? Signature);

    /// <summary>
    /// A null ExpiresAtUtc means the manifest has no expiry.
    /// </summary>
    private sealed record Payload(DateTimeOffset? ExpiresAtUtc, IReadOnlyList<ProductEntry>? Products);

    /// <summary>
    /// A missing sizeBytes binds as 0 and is rejected; a missing releaseDate binds as
    /// default(DateOnly) and passes through unchecked.
    /// </summary>
    private sealed record ProductEntry(string? Product, string? Version, DateOnly ReleaseDate, string? FileName, string? Url, long SizeBytes, string? Sha256);
}
