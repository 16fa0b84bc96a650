/*
 * Runs OneCBackupService against a stub platform executable installed outside the repository, with
 * file bases built as folders under a temporary root. The first test dumps two bases. Each .dt
 * result must be a zip holding exactly the base's files, with its reported size matching the file,
 * and only the .dt files may stay in the work folder. The second test checks the refusals for a
 * platform file placed straight in the temp root, for a path that does not exist, for no path at
 * all, and for a dump of a base folder that is missing.
 */
using System.IO.Compression;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Model;
using BackupManager.Infrastructure.Configuration;
using BackupManager.Infrastructure.OneC;
using BackupManager.Infrastructure.Security;
using Microsoft.Extensions.Logging.Abstractions;

namespace BackupManager.Tests.OneC;

/// <summary>Выгрузка баз 1С через заменитель платформы stubs/1cv8, поставленный в /opt/bm-stubs (tests/servers/start.sh).</summary>
public sealed class OneCBackupServiceTests : IDisposable
{
    private const string Platform = "/opt/bm-stubs/1cv8/1cv8";
    /// <summary>
    /// A unique folder for each test instance; data, bases, programs and work all live under it, so
    /// Dispose removes everything with one delete.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "bm-1c-" + Guid.NewGuid().ToString("N"));
    private readonly AppPaths _paths;
    private readonly FileSecretStore _secrets;
    private readonly OneCBackupService _service;

    public OneCBackupServiceTests()
    {
        _paths = new AppPaths(Path.Combine(_root, "data"));
        _secrets = new FileSecretStore(_paths, NullLogger<FileSecretStore>.Instance);
        // ProgramDirectories points at a folder under the root that the tests never create.
        _service = new OneCBackupService(_secrets, new ProcessRunner(), _paths, NullLogger<OneCBackupService>.Instance)
        {
            ProgramDirectories = [Path.Combine(_root, "programs")]
        };
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>Папка файловой базы: 1Cv8.1CD и файлы рядом.</summary>
    private string Base(string name, string content)
    {
        var folder = Path.Combine(_root, "bases", name);
        // The 1Cv8Log subfolder gives each base a nested file, so the archive check below also
        // covers entries that carry a path.
        Directory.CreateDirectory(Path.Combine(folder, "1Cv8Log"));
        File.WriteAllText(Path.Combine(folder, "1Cv8.1CD"), content);
        File.WriteAllText(Path.Combine(folder, "1Cv8Log", "1Cv8.lgf"), "журнал " + name);
        return folder;
    }

    /// <summary>
    /// The connection string wraps the folder in double quotes after File=; user and secret id
    /// default to empty, as the second base uses them.
    /// </summary>
    private static OneCBase FileBase(string name, string folder, string user = "", string secret = "") =>
        new() { Name = name, Connection = $"File=\"{folder}\";", User = user, PasswordSecretId = secret };

    [Fact]
    public async Task Dumps_two_file_bases_into_readable_dt_files()
    {
        Assert.True(File.Exists(Platform), "tests/servers/start.sh ставит заменитель 1cv8 в " + Platform);
        // The stored password contains a double quote, so it has to survive whatever quoting the
        // service applies when it hands the password to the platform.
        await _secrets.SetAsync("onec.buh", "па\"роль", CancellationToken.None);
        var buh = Base("buh", "данные бухгалтерии");
        var zup = Base("zup", "данные зарплаты");
        var work = Path.Combine(_root, "work");
        var source = new OneCSource
        {
            PlatformPath = Platform,
            Bases = [FileBase("Бухгалтерия", buh, "Администратор", "onec.buh"), FileBase("Зарплата/Кадры", zup)]
        };

        var results = await _service.DumpAsync(source, work, null, CancellationToken.None);

        // Results follow the order of Bases, and the slash in Зарплата/Кадры becomes an underscore
        // in the file name.
        Assert.Equal(["Бухгалтерия.dt", "Зарплата_Кадры.dt"], results.Select(r => r.FileName));
        foreach (var (result, folder) in results.Zip([buh, zup]))
        {
            var dt = Path.Combine(work, result.FileName);
            Assert.Equal(new FileInfo(dt).Length, result.SizeBytes);
            using var archive = ZipFile.OpenRead(dt);
            // Two entries per dump: 1Cv8.1CD and 1Cv8Log/1Cv8.lgf. Each entry's FullName is read
            // as a path under the base folder to compare the contents.
            Assert.Equal(2, archive.Entries.Count);
            foreach (var entry in archive.Entries)
            {
                using var reader = new StreamReader(entry.Open());
                Assert.Equal(File.ReadAllText(Path.Combine(folder, entry.FullName)), reader.ReadToEnd());
            }
        }

        // Журналы удалены после успеха, файлы параметров с паролем — всегда.
        Assert.Equal(2, Directory.GetFiles(work).Length);
        Assert.Empty(Directory.GetFiles(Path.Combine(_paths.StateDirectory, "onec")));
    }

    [Fact]
    public async Task Refuses_untrusted_or_missing_platform_and_reports_a_missing_base()
    {
        var work = Path.Combine(_root, "work");
        var untrusted = Path.Combine(_root, "1cv8");
        // An empty file named 1cv8 directly in the temp root: it exists, so the refusal below is
        // about where it lies, not that it is missing.
        File.WriteAllText(untrusted, "");
        var bases = new[] { FileBase("Пустая", Path.Combine(_root, "нет базы")) };

        async Task<string> Fails(string? platform) => (await Assert.ThrowsAsync<OneCBackupException>(() =>
            _service.DumpAsync(new OneCSource { PlatformPath = platform, Bases = bases }, work, null, CancellationToken.None))).Message;

        Assert.Contains("не в Program Files", await Fails(untrusted));
        Assert.Contains("не найдена", await Fails("/opt/bm-stubs/1cv8/нет"));
        Assert.Contains("не найдена", await Fails(null));

        // With the real stub, a base folder that does not exist makes the dump fail; the message
        // must carry exit code 1 and the not-detected text.
        var message = await Fails(Platform);
        Assert.Contains("кодом 1", message);
        Assert.Contains("не обнаружена", message);
        // Журнал неудачной выгрузки остаётся рядом для разбора.
        Assert.True(File.Exists(Path.Combine(work, "Пустая.log")));
    }
}
