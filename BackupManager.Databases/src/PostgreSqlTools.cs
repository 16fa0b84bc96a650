/*
 * Finds one directory holding both pg_dump and pg_restore and returns their full paths. A
 * configured tools directory must pass the TrustedToolPath check and then becomes the only
 * candidate. Otherwise, version folders under the program-files roots are tried first, newest
 * first, followed by PATH entries that pass the same check. The first directory containing both
 * programs wins; if none does, a configuration error lists the searched directories.
 */
using System.Globalization;
using BackupManager.Core.Errors;
using BackupManager.Core.Security;

namespace BackupManager.Databases;

/// <summary>
/// Разыскивает pg_dump и pg_restore.
/// </summary>
internal sealed record PostgreSqlTools(string PgDump, string PgRestore)
{
    public static PostgreSqlTools Locate(string toolsDirectory)
    {
        // On Windows the executables carry ".exe"; elsewhere the bare names are probed.
        var suffix = OperatingSystem.IsWindows() ? ".exe" : string.Empty;
        var candidates = new List<string>();

        if (!string.IsNullOrWhiteSpace(toolsDirectory))
        {
            var problem = TrustedToolPath.Problem(toolsDirectory, "Папка pg_dump");
            if (problem is not null)
                throw new ConfigurationException(problem,
                    "Database.ToolsDirectory = «" + toolsDirectory + "».");
            // There is no fallback search: if this directory lacks either tool, the method fails
            // instead of looking elsewhere.
            candidates.Add(toolsDirectory.Trim());
        }
        else
        {
            // Empty entries (a special folder with no path on this system) are skipped, and
            // Distinct keeps a root that appears twice from being scanned twice.
            foreach (var root in new[]
                     {
                         Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                         Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
                     }.Where(static entry => !string.IsNullOrEmpty(entry)).Distinct())
            {
                var pgRoot = Path.Combine(root, "PostgreSQL");
                if (Directory.Exists(pgRoot))
                    candidates.AddRange(Directory.GetDirectories(pgRoot)
                        .OrderByDescending(static dir => double.TryParse(Path.GetFileName(dir),
                            NumberStyles.Float, CultureInfo.InvariantCulture, out var version) ? version : 0)
                        .Select(static dir => Path.Combine(dir, "bin")));
            }

            candidates.AddRange((Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
                .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(static directory => TrustedToolPath.Problem(directory, "Папка pg_dump") is null));
        }

        // Both files must sit in the same directory, so the returned pair always comes from one
        // installation.
        foreach (var directory in candidates)
        {
            var dump = Path.Combine(directory, "pg_dump" + suffix);
            var restore = Path.Combine(directory, "pg_restore" + suffix);
            if (File.Exists(dump) && File.Exists(restore))
                return new PostgreSqlTools(dump, restore);
        }

        throw new ConfigurationException(
            "Не найдены программы pg_dump и pg_restore. Установите на этот компьютер PostgreSQL той "
            + "же или более новой версии, чем сервер (достаточно «Command Line Tools»), или укажите в "
            + "задании папку bin с ними.",
            "Искали в: " + string.Join("; ", candidates.Take(10)) + (candidates.Count > 10 ? " …" : "."));
    }
}
