/*
 * Derives a copy name by stripping any existing copy suffix from the source name, then trying the
 * plain suffix and then numbered ones from 2 until a candidate is absent from the existing names,
 * which are trimmed and compared case-insensitively in the current culture.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace BackupManager.Application.Jobs;

// Имя копии задания: «X (копия)», при занятости — «X (копия 2)», «X (копия 3)», …
public static partial class JobCopyName
{
    public static string Next(string sourceName, IEnumerable<string> existingNames)
    {
        var taken = existingNames.Select(static name => name.Trim())
            .ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        var match = CopySuffix().Match(sourceName.Trim());
        // Example: with "A (копия)" and "A (копия 2)" taken, source "A (копия 2)" gives stem "A"
        // and result "A (копия 3)".
        var stem = match.Success ? match.Groups["base"].Value.TrimEnd() : sourceName.Trim();
        if (stem.Length == 0)
        {
            stem = sourceName.Trim();
        }

        var index = 1;
        while (true)
        {
            var candidate = index == 1
                ? $"{stem} (копия)"
                : $"{stem} (копия {index.ToString(CultureInfo.InvariantCulture)})";
            if (!taken.Contains(candidate))
            {
                return candidate;
            }

            index++;
        }
    }

    [GeneratedRegex(@"^(?<base>.*?)\s*\(копия(?:\s+\d+)?\)$", RegexOptions.CultureInvariant)]
    private static partial Regex CopySuffix();
}
