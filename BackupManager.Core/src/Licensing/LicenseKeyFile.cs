/*
 * Reads a license key file from a stream as text. It refuses files over 64 KB, bytes that are not
 * valid UTF-8, and files that are empty after trimming.
 */
using System.Text;

namespace BackupManager.Core.Licensing;

/// <summary>Файл ключа лицензии (.lic или .txt): ключ — его текст.</summary>
public static class LicenseKeyFile
{
    private const int MaxBytes = 64 * 1024;

    /// <exception cref="InvalidDataException">Файл пуст, слишком велик или не текст.</exception>
    public static async Task<string> ReadAsync(Stream stream, string fileName)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(chunk)) > 0)
        {
            // Checked before each write, so a 70,000-byte stream fails as soon as the running
            // total would pass 65,536 bytes.
            if (buffer.Length + read > MaxBytes)
                throw new InvalidDataException($"Файл «{fileName}» больше {MaxBytes / 1024} КБ — это не файл ключа.");
            buffer.Write(chunk, 0, read);
        }

        string text;
        try
        {
            // Strict UTF-8 throws DecoderFallbackException on bad bytes. GetBuffer may return a
            // longer array, hence the explicit length. A leading BOM character is removed before
            // whitespace is trimmed.
            text = new UTF8Encoding(false, true).GetString(buffer.GetBuffer(), 0, (int)buffer.Length).TrimStart('\uFEFF').Trim();
        }
        catch (DecoderFallbackException)
        {
            throw new InvalidDataException($"Файл «{fileName}» не текстовый — это не файл ключа.");
        }

        return text.Length > 0 ? text : throw new InvalidDataException($"Файл «{fileName}» пуст: ключа в нём нет.");
    }
}
