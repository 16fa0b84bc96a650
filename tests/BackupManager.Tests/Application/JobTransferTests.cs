/*
 * Round-trips jobs through JobTransfer.Export and Parse, then checks the import plan and the user
 * messages for broken files. FilesJob builds a minimal file job and is internal so the license
 * tests can reuse it. Passwords are looked up by secret id, so only a job whose ids are in the
 * dictionary carries passwords.
 */
using BackupManager.Application.Jobs;
using BackupManager.Application.Serialization;
using BackupManager.Core.Errors;
using BackupManager.Core.Model;

namespace BackupManager.Tests.Application;

/// <summary>Экспорт заданий с паролями и их импорт на другой установке.</summary>
public sealed class JobTransferTests
{
    internal static BackupJob FilesJob(string name, StorageKind kind = StorageKind.Ftp) => new()
    {
        Id = Guid.NewGuid(), Name = name, Kind = JobKind.Files,
        Sources = [new BackupSource { Path = Path.GetTempPath(), ArchiveRoot = "Temp" }],
        Storage = new StorageTarget { Kind = kind, Host = kind == StorageKind.NetworkShare ? "/srv/backup" : "ftp.local", Port = 21, PasswordSecretId = "storage." + name },
    };

    [Fact]
    public void Export_and_import_round_trip_with_passwords()
    {
        var secured = FilesJob("Документы") with { ArchivePasswordSecretId = "archive.docs" };
        var plain = FilesJob("Фото");
        var passwords = new Dictionary<string, string> { ["storage.Документы"] = "ftp-pass", ["archive.docs"] = "zip-pass" };

        var file = JobTransfer.Parse(JobTransfer.Export([secured, plain], passwords));

        // An export with passwords is version 3; the same export without a password dictionary is
        // version 1, as checked below.
        Assert.Equal(3, file.Version);
        Assert.Equal(new[] { secured, plain }.Select(BackupJson.Serialize), file.Jobs.Select(e => BackupJson.Serialize(e.Job)));
        Assert.Equal(("ftp-pass", "zip-pass"), (file.Jobs[0].Password, file.Jobs[0].ArchivePassword));
        Assert.Null(file.Jobs[1].Password);
        Assert.Equal(1, JobTransfer.Parse(JobTransfer.Export([plain])).Version);

        // The existing job shares secured's id but has a different name, so matching is not by
        // name. The plan reports the old name for secured and none for plain, which has no match.
        var plan = JobTransfer.BuildPlan(file, [secured with { Name = "Старое имя" }]);
        Assert.Equal([("Старое имя", true), (null, false)], plan.Select(p => (p.ReplacesExistingName, p.HasPassword)));
    }

    /// <summary>
    /// Each row pairs a bad file with a fragment of the expected UserMessage. Version 4 is refused
    /// as newer than supported, and a Files job without sources is refused.
    /// </summary>
    [Theory]
    [InlineData("", "пуст")]
    [InlineData("{ not json", "не похож")]
    [InlineData("""{"version":4,"jobs":[{}]}""", "более новой версией")]
    [InlineData("""{"version":1,"jobs":[]}""", "нет ни одного")]
    [InlineData("""{"version":1,"jobs":[{"job":{"id":"6f1c1a5e-0000-0000-0000-000000000001","name":"X","kind":"Files"}}]}""", "не выбрано ни одной папки")]
    public void Import_of_a_bad_file_is_refused(string json, string reason)
        => Assert.Contains(reason, Assert.Throws<ConfigurationException>(() => JobTransfer.Parse(json)).UserMessage);
}
