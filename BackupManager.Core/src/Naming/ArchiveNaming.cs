/*
 * Builds and parses backup archive file names so a job's archives can be recognised in storage.
 * BuildArchiveFileName joins the sanitized job name, an optional sanitized item name, the local
 * timestamp, a type code and an eight-character tag from the job id; TryParse reverses this with
 * one regex, and ArchiveName.BelongsTo compares the tag. Upload and sidecar names only append a
 * suffix, which the Is… checks test case-insensitively.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using BackupManager.Core.Model;

namespace BackupManager.Core.Naming;

/// <summary>
/// Имена файлов копий: <c>{задание}[--{ресурс}]--{ггггММдд-ЧЧммсс}-{full|incr|diff}-{метка}.zip</c>,
/// метаданные рядом — <c>{архив}.json</c>, недокачанный файл — <c>{архив}.uploading</c>.
/// </summary>
public static partial class ArchiveNaming
{
    private const string ArchiveExtension = ".zip";
    private const string UploadingSuffix = ".uploading";
    private const string SidecarSuffix = ".json";

    private const string TimestampFormat = "yyyyMMdd-HHmmss";
    private const int MaxNameLength = 60;

    public static string BuildArchiveFileName(string jobName, Guid jobId, DateTimeOffset localTime, BackupType type, string? itemName)
    {
        // Sanitize collapses every -- to -, so an item name never contains the separator; e.g.
        // "db--1" becomes "--db-1".
        var item = string.IsNullOrWhiteSpace(itemName) ? string.Empty : "--" + Sanitize(itemName, "item");
        return SanitizeJobName(jobName) + item + "--"
               + localTime.ToString(TimestampFormat, CultureInfo.InvariantCulture) + "-" + TypeCode(type) + "-" + JobTag(jobId)
               + ArchiveExtension;
    }

    public static string BuildUploadingFileName(string archiveFileName) => archiveFileName + UploadingSuffix;

    public static string BuildSidecarFileName(string archiveFileName) => archiveFileName + SidecarSuffix;

    public static bool IsUploadingFile(string fileName) => fileName.EndsWith(UploadingSuffix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Requires .zip.json, so a .json file that does not follow an archive name is not taken for a
    /// sidecar.
    /// </summary>
    public static bool IsSidecarFile(string fileName) =>
        fileName.EndsWith(ArchiveExtension + SidecarSuffix, StringComparison.OrdinalIgnoreCase);

    /// <summary>Метка задания в именах его архивов.</summary>
    public static string JobTag(Guid jobId) => jobId.ToString("N")[..8];

    /// <summary>Имя задания, пригодное для имени файла и папки на любом хранилище.</summary>
    public static string SanitizeJobName(string jobName) => Sanitize(jobName, "backup");

    public static bool TryParse(string fileName, out ArchiveName parsed)
    {
        parsed = new ArchiveName();
        var match = NamePattern().Match(fileName);
        // The regex accepts any 8+6 digits, so TryParseExact is still needed to reject impossible
        // times such as month 13.
        if (!match.Success
            || !DateTime.TryParseExact(match.Groups["time"].Value, TimestampFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var timestamp))
        {
            return false;
        }

        parsed = new ArchiveName
        {
            JobName = match.Groups["job"].Value,
            JobTag = match.Groups["tag"].Value,
            LocalTimestamp = timestamp,
            Type = match.Groups["type"].Value switch
            {
                "incr" => BackupType.Incremental,
                "diff" => BackupType.Differential,
                _ => BackupType.Full,
            },
            ItemName = match.Groups["item"].Success ? match.Groups["item"].Value : null,
        };
        return true;
    }

    private static string TypeCode(BackupType type) => type switch
    {
        BackupType.Incremental => "incr",
        BackupType.Differential => "diff",
        _ => "full",
    };

    /// <summary>Запрещённые в именах файлов знаки — «_», «--» — «-» (разделитель частей имени).</summary>
    private static string Sanitize(string name, string fallback)
    {
        var text = new StringBuilder(name.Trim().Length);
        foreach (var c in name.Trim())
            text.Append(char.IsControl(c) || "<>:\"/\\|?*".Contains(c) ? '_' : c);
        var result = text.ToString();
        // Replace is looped because one pass leaves runs behind: "---" gives "--", which needs a
        // second pass.
        while (result.Contains("--", StringComparison.Ordinal))
            result = result.Replace("--", "-", StringComparison.Ordinal);
        // Trimming keeps names from ending in a dot or space and from starting or ending with a
        // separator dash.
        result = result.Trim(' ', '.', '-');
        // Cutting to 60 characters can expose a trailing space, dot or dash again, so the end is
        // trimmed once more.
        if (result.Length > MaxNameLength)
            result = result[..MaxNameLength].TrimEnd(' ', '.', '-');
        // Empty or all-trimmed names fall back; e.g. job name "..." trims to empty and yields
        // "backup".
        return result.Length == 0 ? fallback : result;
    }

    /// <summary>
    /// The lazy job group stops at the first --, which sanitized job names never contain; the
    /// optional item group then takes the rest up to --timestamp.
    /// </summary>
    [GeneratedRegex(@"^(?<job>.+?)(?:--(?<item>.+))?--(?<time>\d{8}-\d{6})-(?<type>full|incr|diff)-(?<tag>[0-9a-f]{8})\.zip$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex NamePattern();
}
