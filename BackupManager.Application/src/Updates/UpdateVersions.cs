namespace BackupManager.Application.Updates;

/// <summary>Номера версий: сравнение, разбор и запись «1.2.3».</summary>
public static class UpdateVersions
{
    /// <summary>Недостающие части номера считаются нулями: 1.2 = 1.2.0.0.</summary>
    public static Version Normalize(Version version)
        => new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));

    public static bool IsNewer(Version candidate, Version current) => Normalize(candidate) > Normalize(current);

    /// <summary>Три части, четвёртая — только если она не ноль.</summary>
    public static string Format(Version version)
    {
        var v = Normalize(version);
        return v.Revision > 0 ? v.ToString(4) : v.ToString(3);
    }

    /// <summary><c>null</c>, если это не номер версии.</summary>
    public static Version? Parse(string? text)
    {
        var value = text?.Trim().TrimStart('v', 'V');
        if (string.IsNullOrEmpty(value))
            return null;
        if (!value.Contains('.'))
            value += ".0";
        return Version.TryParse(value, out var version) ? Normalize(version) : null;
    }
}
