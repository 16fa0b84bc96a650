/*
 * Exercises the JSON-file job and settings repositories under a temporary AppPaths root. Each
 * check writes through one repository instance and reads through a new one, so only what reached
 * the files counts. The jobs test covers insert, replacement in place, deletion and the
 * jobs.json.bak file. The last test shows the two repositories treat an unreadable file
 * differently: jobs refuse both reads and writes, while settings fall back to AppSettings.Default.
 */
using BackupManager.Application.Serialization;
using BackupManager.Core.Errors;
using BackupManager.Core.Model;
using BackupManager.Infrastructure.Configuration;
using BackupManager.Tests.Application;
using Microsoft.Extensions.Logging.Abstractions;

namespace BackupManager.Tests.Infrastructure;

/// <summary>Задания и настройки в файлах JSON: запись, чтение новым экземпляром, повреждённый файл.</summary>
public sealed class JsonRepositoriesTests : IDisposable
{
    private static readonly CancellationToken None = CancellationToken.None;
    private readonly string _root = Directory.CreateTempSubdirectory("bm-json-").FullName;
    private readonly AppPaths _paths;

    public JsonRepositoriesTests() => _paths = new AppPaths(_root);

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private JsonJobRepository Jobs() => new(_paths, NullLogger<JsonJobRepository>.Instance);

    private JsonSettingsRepository Settings() => new(_paths, NullLogger<JsonSettingsRepository>.Instance);

    [Fact]
    public async Task Jobs_are_saved_replaced_in_place_deleted_and_read_back()
    {
        var (first, second, third) = (JobTransferTests.FilesJob("Первое"), JobTransferTests.FilesJob("Второе"), JobTransferTests.FilesJob("Третье"));
        var jobs = Jobs();
        foreach (var job in new[] { first, second, third })
            await jobs.SaveAsync(job, None);
        // Saving a job whose Id already exists replaces it where it stood: the renamed job is
        // expected first below, ahead of the third, not appended at the end.
        await jobs.SaveAsync(first with { Name = "Первое, новое имя" }, None);
        await jobs.DeleteAsync(second.Id, None);

        var read = await Jobs().GetAllAsync(None);
        Assert.Equal(["Первое, новое имя", "Третье"], read.Select(j => j.Name));
        // Compared as serialized JSON, since record equality compares list-typed members by
        // reference.
        Assert.Equal(BackupJson.Serialize(third), BackupJson.Serialize(await Jobs().GetAsync(third.Id, None)));
        Assert.True(File.Exists(Path.Combine(_paths.ConfigDirectory, "jobs.json.bak")));
    }

    [Fact]
    public async Task Settings_are_saved_and_read_back()
    {
        var settings = AppSettings.Default with { Reporting = new ReportingSettings { Enabled = true } };
        await Settings().SaveAsync(settings, None);

        Assert.True((await Settings().GetAsync(None)).Reporting.Enabled);
    }

    [Fact]
    public async Task A_corrupt_job_file_is_refused_and_a_corrupt_settings_file_gives_defaults()
    {
        await File.WriteAllTextAsync(Path.Combine(_paths.ConfigDirectory, "jobs.json"), "[{ oops");
        await File.WriteAllTextAsync(Path.Combine(_paths.ConfigDirectory, "settings.json"), "{ oops");

        Assert.Contains("jobs.json.bak", (await Assert.ThrowsAsync<ConfigurationException>(() => Jobs().GetAllAsync(None))).UserMessage);
        // Saving is refused as well while jobs.json cannot be read.
        await Assert.ThrowsAsync<ConfigurationException>(() => Jobs().SaveAsync(JobTransferTests.FilesJob("Новое"), None));
        // Assert.Same: the repository hands back the shared Default instance itself, not an equal
        // copy.
        Assert.Same(AppSettings.Default, await Settings().GetAsync(None));
    }
}
