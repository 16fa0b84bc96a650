using System.Globalization;
using System.Text.RegularExpressions;

namespace BackupManager.Infrastructure.Storage;

/// <summary>
/// Parser for the quota line some FTP hosts emit. A typical reply is
/// <c>Your login info : Uploaded Kb: 22 / 600 // Used with SSL (: 22 / 150)</c> — values
/// are plain decimals in the unit named there. Returns false when no usable
/// figures are found.
/// </summary>
internal static class FtpQuota
{
    public static bool TryParse(string text, out long usedBytes, out long limitBytes)
    {
        usedBytes = 0;
        limitBytes = 0;
        var m = Regex.Match(
            text,
            @"Uploaded\s*(?<unit>bytes|Kb|Mb|Gb)?\s*:\s*(?<used>[\d.]+)\s*/\s*(?<limit>[\d.]+)",
            RegexOptions.IgnoreCase);
        if (!m.Success) return false;

        // An absent unit group yields an empty string, which falls to the default and is read as
        // kilobytes, so "22 / 600" gives 22528 and 614400 bytes.
        long multiplier = (m.Groups["unit"].Value.ToLowerInvariant()) switch
        {
            "bytes" => 1L,
            "mb" => 1048576L,
            "gb" => 1073741824L,
            _ => 1024L, // unlabeled or "kb"
        };
        var inv = CultureInfo.InvariantCulture;
        // Invariant culture keeps "." as the decimal point whatever the host locale; a match like
        // "1.2.3" still fails here.
        if (!double.TryParse(m.Groups["used"].Value, NumberStyles.Float, inv, out var used)
            || !double.TryParse(m.Groups["limit"].Value, NumberStyles.Float, inv, out var limit))
            return false;

        // Casting to long truncates any fraction, so "1.5" Kb gives 1536 bytes and "0.3" Kb gives
        // 307; figures too large for long are not range-checked.
        usedBytes = (long)(used * multiplier);
        limitBytes = (long)(limit * multiplier);
        return true;
    }
}
