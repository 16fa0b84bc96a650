/*
 * Finds 1C bases listed for this machine's users and dumps chosen bases to .dt files by running
 * the 1C executable in DESIGNER mode. FindBasesAsync reads each profile's list and the common
 * lists named in start settings, then merges duplicates by connection string. DumpAsync resolves
 * the executable once, then handles bases in turn: it picks a unique file name, fetches the
 * password, writes BuildArguments output to a temporary parameters file, runs it through
 * IProcessRunner and deletes that file. A dump counts only if there was no timeout, the exit code
 * is 0, the .dt is non-empty and the log has no error line.
 */
using System.Text;
using System.Text.RegularExpressions;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Model;
using BackupManager.Core.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace BackupManager.Infrastructure.OneC;

/// <summary>
///     Выгрузка баз 1С в файлы .dt через конфигуратор.
///     Частая причина ошибки — в базе работают пользователи: выгрузке нужен монопольный доступ.
/// </summary>
public sealed class OneCBackupService : IOneCBackup
{
    // Конфигуратор может завершиться с кодом 0, оставив в журнале строку с ошибкой,
    // поэтому считать базу выгруженной только по коду возврата и файлу нельзя.
    private static readonly Regex ErrorLine = new(@"(^|\s)(Ошибка|Error)\b", RegexOptions.Multiline | RegexOptions.IgnoreCase);

    private readonly ISecretStore _secrets;
    private readonly IProcessRunner _processes;
    private readonly ILogger<OneCBackupService> _logger;
    /// <summary>
    /// Temporary parameter files go in an onec subfolder of the state directory; DumpAsync
    /// recreates the folder before each write and deletes each file after its run.
    /// </summary>
    private readonly string _parametersDirectory;

    public OneCBackupService(ISecretStore secrets, IProcessRunner processes, IAppPaths paths,
        ILogger<OneCBackupService> logger)
    {
        _secrets = secrets;
        _processes = processes;
        _logger = logger;
        _parametersDirectory = Path.Combine(paths.StateDirectory, "onec");
    }

    /// <summary>Папка профилей Windows: из реестра, иначе на системном диске.</summary>
    public string UsersDirectory { get; init; } = DefaultUsersDirectory();

    /// <summary>Общая папка настроек запуска 1С.</summary>
    public string CommonStartDirectory { get; init; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "1C", "1CEStart");

    /// <summary>Папки, где ставится платформа: Program Files и Program Files (x86).</summary>
    public IReadOnlyList<string> ProgramDirectories { get; init; } =
    [
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
    ];

    /// <summary>
    /// Default for UsersDirectory. On Windows it reads ProfilesDirectory from the ProfileList
    /// registry key and expands variables in it. A missing or empty value, another OS or a registry
    /// access error falls through to the system drive.
    /// </summary>
    public static string DefaultUsersDirectory()
    {
        if (OperatingSystem.IsWindows())
            try
            {
                using var profiles = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
                if (profiles?.GetValue("ProfilesDirectory") is string value && value.Length > 0)
                    return Environment.ExpandEnvironmentVariables(value);
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
                // Реестр недоступен — берём папку на системном диске
            }

        // With SystemDrive unset or empty the result is C:\Users; with SystemDrive set to D: it is
        // D:\Users.
        var systemDrive = Environment.GetEnvironmentVariable("SystemDrive");
        return (string.IsNullOrEmpty(systemDrive) ? "C:" : systemDrive) + @"\Users";
    }

    /// <summary>
    ///     Базы из списков 1С в профилях пользователей (ibases.v8i) и из общих списков,
    ///     указанных в 1cestart.cfg (CommonInfoBases) — в профилях и в общей папке запуска.
    /// </summary>
    public Task<IReadOnlyList<OneCBaseInfo>> FindBasesAsync(CancellationToken cancellationToken)
    {
        var found = new List<OneCBaseInfo>();

        // Adds the parsed entries of one list file; a missing file is skipped, and an IO or access
        // error is logged, so that list does not stop the search.
        void ReadList(string list, string listedBy)
        {
            if (!File.Exists(list)) return;

            try
            {
                found.AddRange(IbasesFile.Parse(File.ReadAllText(list), listedBy));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Список баз 1С {Path} не прочитан", list);
            }
        }

        // Reads 1cestart.cfg in the given folder and parses each list its CommonInfoBases= lines
        // point to, tagging entries with the owner plus a common-list mark; one file may name
        // several lists.
        void ReadCommonLists(string startDirectory, string listedBy)
        {
            var userMenu = Path.Combine(startDirectory, "1cestart.cfg");
            if (!File.Exists(userMenu)) return;

            try
            {
                foreach (var line in File.ReadAllLines(userMenu))
                {
                    // Whitespace and a BOM are removed before the key test, and the path after the
                    // key loses surrounding quotes, so CommonInfoBases="D:\x.v8i" reads D:\x.v8i.
                    var setting = line.Trim().TrimStart('\uFEFF');
                    if (setting.StartsWith("CommonInfoBases=", StringComparison.OrdinalIgnoreCase))
                        ReadList(setting["CommonInfoBases=".Length..].Trim().Trim('"'), listedBy + " (общий список)");
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Настройки запуска 1С {Path} не прочитаны", userMenu);
            }
        }

        // Without the profiles folder the search returns an empty list rather than failing, and
        // the common start folder is not read either.
        if (!Directory.Exists(UsersDirectory))
        {
            _logger.LogWarning("Папка профилей пользователей {Path} не найдена — базы 1С искать негде", UsersDirectory);
            return Task.FromResult<IReadOnlyList<OneCBaseInfo>>(found);
        }

        // Each subfolder is treated as a profile whose folder name becomes listedBy; its own list
        // is read before the common lists its settings name, which decides which copy survives
        // deduplication.
        foreach (var profile in Directory.EnumerateDirectories(UsersDirectory))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var menu = Path.Combine(profile, "AppData", "Roaming", "1C", "1CEStart");
            ReadList(Path.Combine(menu, "ibases.v8i"), Path.GetFileName(profile));
            ReadCommonLists(menu, Path.GetFileName(profile));
        }

        // The machine-wide start folder is read last, so its entry survives only for bases no
        // profile listed.
        ReadCommonLists(CommonStartDirectory, "все пользователи");

        // Одна база видна нескольким пользователям — оставляем её один раз, под именем из первого списка.
        var unique = found
            .GroupBy(b => b.Connection.Trim().TrimEnd(';'), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(b => b.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // The grouping ignores surrounding spaces, trailing semicolons and case, so 'File="C:\b";'
        // and 'file="c:\b"' merge. Nothing is awaited, so the returned task is already complete.
        return Task.FromResult<IReadOnlyList<OneCBaseInfo>>(unique);
    }

    /// <summary>
    /// Dumps source.Bases in order and returns one result per base. Any failure throws, so the
    /// caller gets all results or an exception, and .dt files written before the failure stay in
    /// workDirectory.
    /// </summary>
    public async Task<IReadOnlyList<OneCDumpResult>> DumpAsync(OneCSource source, string workDirectory,
        IProgress<string>? progress, CancellationToken cancellationToken)
    {
        // Resolved before the loop, so a missing executable fails before any base is touched.
        var platform = FindPlatform(source.PlatformPath);
        Directory.CreateDirectory(workDirectory);

        var results = new List<OneCDumpResult>();
        // Shared across the loop so bases whose names match, even in different case, get distinct
        // .dt and .log files.
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var oneCBase in source.Bases)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report("Выгрузка 1С: " + oneCBase.Name);

            var fileName = UniqueName(oneCBase.Name, usedNames);
            var dtPath = Path.Combine(workDirectory, fileName);
            // The log takes the .dt name without extension, so Бух (2).dt gets Бух (2).log.
            var logPath = Path.Combine(workDirectory, Path.GetFileNameWithoutExtension(fileName) + ".log");

            // A base without a secret id runs with an empty password, and BuildArguments then
            // omits /P.
            var password = string.IsNullOrEmpty(oneCBase.PasswordSecretId)
                ? string.Empty
                : await ReadPasswordAsync(oneCBase, cancellationToken);
            var arguments = BuildArguments(oneCBase, password, dtPath, logPath);
            // The logged line is rebuilt with *** in place of a non-empty password; an empty one
            // stays empty, so the logged switches match the real ones.
            _logger.LogInformation("Выгрузка базы 1С «{Base}»: {Platform} {Arguments}", oneCBase.Name, platform,
                BuildArguments(oneCBase, password.Length == 0 ? string.Empty : "***", dtPath, logPath));

            // /@ — остальные параметры конфигуратор берёт из файла, чтобы пароль не попал в командную строку процесса.
            Directory.CreateDirectory(_parametersDirectory);
            // A new GUID gives every run its own parameters file name.
            var parametersFile = Path.Combine(_parametersDirectory, Guid.NewGuid().ToString("N") + ".txt");
            ProcessRunResult run;
            try
            {
                // Файл параметров пишется в UTF-8 с меткой порядка байтов.
                await File.WriteAllTextAsync(parametersFile, arguments, new UTF8Encoding(true), cancellationToken);
                run = await _processes.RunAsync(platform, "/@" + Quote(parametersFile), source.Timeout, cancellationToken);
            }
            finally
            {
                // Deletion runs even when the write or the run throws; a failed delete is logged
                // as an error rather than thrown, so it does not replace the run's outcome.
                try
                {
                    File.Delete(parametersFile);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    _logger.LogError(ex,
                        "Файл параметров выгрузки 1С {Path} с паролем не удалён — удалите его вручную", parametersFile);
                }
            }

            // Read before the checks so every failure message can carry the log text, cut to 1500
            // characters.
            var log = ReadLog(logPath);
            // Checked first: a killed run reports exit code -1, and this case gets its own message
            // with the limit in minutes.
            if (run.TimedOut)
                throw new OneCBackupException(
                    $"Выгрузка базы 1С «{oneCBase.Name}» не закончилась за {source.Timeout.TotalMinutes:0} мин и остановлена. Журнал конфигуратора: {log}");

            // A missing file counts as size 0, so exit code 0 with no file or a 0-byte file still
            // fails.
            var dtSize = File.Exists(dtPath) ? new FileInfo(dtPath).Length : 0;
            if (run.ExitCode != 0 || dtSize == 0)
                throw new OneCBackupException(
                    $"Выгрузка базы 1С «{oneCBase.Name}» не удалась: конфигуратор завершился с кодом {run.ExitCode}, " +
                    $"файл выгрузки {(dtSize == 0 ? "не создан или пустой" : dtSize + " байт")}. Журнал конфигуратора: {log}. " +
                    "Частая причина — в базе работают пользователи: выгрузке нужен монопольный доступ, поставьте её на ночь.");

            // 1С может выйти с кодом 0, оставив в журнале ошибку
            if (ErrorLine.IsMatch(log))
                throw new OneCBackupException(
                    $"Выгрузка базы 1С «{oneCBase.Name}» не удалась: в журнале конфигуратора ошибка (код {run.ExitCode}, " +
                    $"файл {dtSize} байт). Журнал конфигуратора: {log}");

            // Only a fully checked dump reaches here. Its log goes to the application log and the
            // file is deleted, while failed runs throw earlier and keep their log file.
            _logger.LogInformation("Журнал конфигуратора для «{Base}»: {Log}", oneCBase.Name, log);
            DeleteQuietly(logPath);

            // The result holds the file name relative to workDirectory, not a full path.
            results.Add(new OneCDumpResult(oneCBase.Name, fileName, dtSize));
            _logger.LogInformation("База 1С «{Base}» выгружена в {File}, {Size} байт", oneCBase.Name, fileName, dtSize);
        }

        return results;
    }

    /// <summary>Строка запуска конфигуратора в выгрузку базы.</summary>
    /// <remarks>
    ///     /N — пользователь 1С из задания, /P — пароль, если он задан.
    /// </remarks>
    public static string BuildArguments(OneCBase oneCBase, string password, string dtPath, string logPath)
    {
        // Builds one line in a fixed order: DESIGNER, base location, optional user and password,
        // startup switches, log path and dump target.
        var arguments = new System.Text.StringBuilder("DESIGNER");

        // A set FileFolder selects /F. Otherwise the connection must yield a server path for /S,
        // or the base cannot be dumped at all.
        if (oneCBase.FileFolder is { } folder)
        {
            // Quote doubles inner quotes, so a folder a"b is written as "a""b".
            arguments.Append(" /F").Append(Quote(folder));
        }
        else if (OneCConnection.ServerPath(oneCBase.Connection) is { } path)
        {
            arguments.Append(" /S").Append(Quote(path));
        }
        else
        {
            throw new OneCBackupException(
                $"У базы 1С «{oneCBase.Name}» непонятная строка подключения «{oneCBase.Connection}»: ожидалась File=\"…\" или Srvr=\"…\";Ref=\"…\".");
        }

        // An empty user or password adds no switch, so user Admin with no password gives only
        // /N"Admin".
        if (!string.IsNullOrEmpty(oneCBase.User)) arguments.Append(" /N").Append(Quote(oneCBase.User));
        if (!string.IsNullOrEmpty(password)) arguments.Append(" /P").Append(Quote(password));

        arguments.Append(" /DisableStartupDialogs /DisableStartupMessages");
        arguments.Append(" /Out").Append(Quote(logPath));
        arguments.Append(" /DumpIB").Append(Quote(dtPath));
        return arguments.ToString();
    }

    /// <summary>1cv8.exe из задания или самая новая платформа, найденная в папках установки Windows.</summary>
    public string FindPlatform(string? configured)
    {
        // A configured path always wins over the search. It must pass TrustedToolPath.Problem (a
        // non-null message rejects it) and must exist after trimming.
        if (!string.IsNullOrWhiteSpace(configured))
        {
            var problem = TrustedToolPath.Problem(configured, "Платформа 1С");
            if (problem != null) throw new OneCBackupException(problem);

            configured = configured.Trim();
            if (!File.Exists(configured))
                throw new OneCBackupException($"Платформа 1С «{configured}», указанная в задании, не найдена.");
            return configured;
        }

        // Scans each install root's 1cv8 folder for subfolders named as versions that contain
        // bin\1cv8.exe.
        var platforms = ProgramDirectories
            .Where(directory => !string.IsNullOrEmpty(directory))
            .Select(directory => Path.Combine(directory, "1cv8"))
            .Where(Directory.Exists)
            .SelectMany(Directory.EnumerateDirectories)
            .Select(directory =>
            {
                // Names that do not parse as Version become null and are filtered out. Parsed ones
                // compare by number, so a part 10 ranks above 9, unlike text order.
                var version = Version.TryParse(Path.GetFileName(directory), out var v) ? v : null;
                return (Version: version, Exe: Path.Combine(directory, "bin", "1cv8.exe"));
            })
            .Where(p => p.Version != null && File.Exists(p.Exe))
            .OrderByDescending(p => p.Version)
            .ToList();

        if (platforms.Count == 0)
            throw new OneCBackupException(
                "Платформа 1С не найдена в " + string.Join(" и ", ProgramDirectories.Select(d => Path.Combine(d, "1cv8"))) +
                ". Установите платформу 1С на этот компьютер или укажите путь к 1cv8.exe в задании.");
        // Sorted by descending version, so index 0 is the newest installed executable.
        return platforms[0].Exe;
    }

    /// <summary>Пароль пользователя 1С из хранилища секретов.</summary>
    private async Task<string> ReadPasswordAsync(OneCBase oneCBase, CancellationToken cancellationToken)
    {
        // The id is checked before the store is queried; DumpAsync calls this only with a
        // non-empty id, which the ! relies on.
        SecretIds.EnsureNotInternal(oneCBase.PasswordSecretId, $"Пароль 1С базы «{oneCBase.Name}»");
        // A null from the store means no saved password and becomes an exception naming the secret
        // id.
        return await _secrets.GetAsync(oneCBase.PasswordSecretId!, cancellationToken)
               ?? throw new OneCBackupException(
                   $"Пароль пользователя 1С для базы «{oneCBase.Name}» не сохранён (секрет «{oneCBase.PasswordSecretId}»): укажите его в задании.");
    }

    /// <summary>Аргумент командной строки: в связке /F... /N"…" /P"…" кавычка внутри кавычек удваивается.</summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";

    /// <summary>Файл с расширением .dt под именем базы без запрещённых в имени файла символов, без совпадений между базами.</summary>
    private static string UniqueName(string baseName, HashSet<string> used)
    {
        // Path separators and the colon are added to the platform's invalid name characters,
        // because that set differs between operating systems.
        var invalid = Path.GetInvalidFileNameChars().Concat(['\\', '/', ':']).ToHashSet();
        // Each invalid character becomes _, so Бух/Зарплата gives Бух_Зарплата.
        var safe = new string(baseName.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        // Only a name that is empty after trimming gets the fallback; a name made only of invalid
        // characters still yields underscores.
        if (safe.Length == 0) safe = "база";

        var result = safe + ".dt";
        // HashSet.Add returns false for a name already taken, ignoring case, so the loop tries
        // (2), (3) and so on; a third base named Бух gets Бух (3).dt.
        for (var i = 2; !used.Add(result); i++)
            result = $"{safe} ({i}).dt";
        return result;
    }

    /// <summary>Журнал конфигуратора: UTF-8, а если не читается — Windows-1251; длинный обрезается.</summary>
    private static string ReadLog(string path)
    {
        // A missing log becomes placeholder text instead of an error, since this runs after every
        // process run.
        if (!File.Exists(path)) return "(журнал не создан)";

        var bytes = File.ReadAllBytes(path);
        string text;
        try
        {
            // The decoder is set to throw on invalid bytes, so a non-UTF-8 log reaches the
            // fallback instead of decoding with replacement characters.
            text = new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException)
        {
            // On .NET the code page provider must be registered before GetEncoding(1251) can
            // return that encoding.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            text = System.Text.Encoding.GetEncoding(1251).GetString(bytes);
        }
        return Shorten(text);
    }

    private static string Shorten(string text)
    {
        text = text.Trim();
        // Empty text after trimming gives (пусто); text over 1500 characters, for example 2000,
        // keeps the first 1500 plus an ellipsis.
        return text.Length == 0 ? "(пусто)" : text.Length <= 1500 ? text : text[..1500] + "…";
    }

    private static void DeleteQuietly(string path)
    {
        try
        {
            // A log file that cannot be deleted is left in workDirectory without any notice.
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
