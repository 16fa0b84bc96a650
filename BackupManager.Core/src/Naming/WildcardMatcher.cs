namespace BackupManager.Core.Naming;

/// <summary>Сравнение имени файла с масками «*» и «?» без учёта регистра.</summary>
public static class WildcardMatcher
{
    public static bool MatchesAny(string name, IReadOnlyList<string> patterns) =>
        patterns.Any(pattern => !string.IsNullOrWhiteSpace(pattern) && Matches(name, pattern.Trim()));

    public static bool Matches(string name, string pattern)
    {
        int n = 0, p = 0, star = -1, resume = 0;
        while (n < name.Length)
        {
            if (p < pattern.Length && (pattern[p] == '?' || char.ToUpperInvariant(pattern[p]) == char.ToUpperInvariant(name[n])))
            {
                n++;
                p++;
            }
            else if (p < pattern.Length && pattern[p] == '*')
            {
                star = p++;
                resume = n;
            }
            else if (star >= 0)
            {
                p = star + 1;
                n = ++resume;
            }
            else
            {
                return false;
            }
        }

        while (p < pattern.Length && pattern[p] == '*')
            p++;
        return p == pattern.Length;
    }
}
