/*
 * Stores backup jobs as one JSON list in jobs.json under the configuration directory. Every read
 * and write goes through one SemaphoreSlim, and no copy is cached: each call reads the whole file.
 * Save and delete read the list, change it, and rewrite the whole file through AtomicFileWriter.
 * GetAsync reuses GetAllAsync, so it takes the same lock.
 */
using System.Text.Json;
using BackupManager.Application.Serialization;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Errors;
using BackupManager.Core.Model;
using Microsoft.Extensions.Logging;

namespace BackupManager.Infrastructure.Configuration;

/// <summary>
/// Репозиторий заданий на резервное копирование в JSON-файле рядом с данными программы.
/// </summary>
/// <remarks>
/// <para>Файл перезаписывается целиком через <see cref="AtomicFileWriter"/>; рядом хранится
/// резервная копия <c>.bak</c>.</para>
/// <para>Удаление задания удаляет лишь описание в конфигурации; резервные копии на
/// хранилище при этом не уничтожаются.</para>
/// </remarks>
public sealed class JsonJobRepository : IJobRepository
{
    private readonly string _filePath;
    private readonly ILogger<JsonJobRepository> _logger;
    /// <summary>
    /// Serialises calls within this instance; unlike lock it can be awaited. ReadAsync expects the
    /// caller to hold it.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public JsonJobRepository(IAppPaths paths, ILogger<JsonJobRepository> logger)
    {
        _filePath = Path.Combine(paths.ConfigDirectory, "jobs.json");
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<BackupJob>> GetAllAsync(CancellationToken cancellationToken)
    {
        // WaitAsync sits before the try, so a wait cancelled before the lock is taken never calls
        // Release.
        await _lock.WaitAsync(cancellationToken);
        try
        {
            return await ReadAsync(cancellationToken);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <inheritdoc />
    public async Task<BackupJob?> GetAsync(Guid jobId, CancellationToken cancellationToken)
    {
        var jobs = await GetAllAsync(cancellationToken);
        // Returns null when no job has this Id.
        return jobs.FirstOrDefault(j => j.Id == jobId);
    }

    /// <inheritdoc />
    public async Task SaveAsync(BackupJob job, CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var jobs = (await ReadAsync(cancellationToken)).ToList();
            // Upsert by Id: an existing job is replaced in place, keeping list order, and a new
            // one is appended.
            var index = jobs.FindIndex(j => j.Id == job.Id);
            if (index >= 0)
            {
                jobs[index] = job;
            }
            else
            {
                jobs.Add(job);
            }

            await AtomicFileWriter.WriteAsync(_filePath, BackupJson.Serialize(jobs), cancellationToken);
            _logger.LogInformation("Сохранено задание «{JobName}» ({JobId})", job.Name, job.Id);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <inheritdoc />
    public async Task DeleteAsync(Guid jobId, CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var jobs = (await ReadAsync(cancellationToken)).ToList();
            // Removes every job with this Id; when none match, the file is not rewritten and
            // nothing is logged.
            if (jobs.RemoveAll(j => j.Id == jobId) == 0)
            {
                return;
            }

            await AtomicFileWriter.WriteAsync(_filePath, BackupJson.Serialize(jobs), cancellationToken);
            _logger.LogInformation("Задание {JobId} удалено из конфигурации; резервные копии на хранилище остаются нетронутыми", jobId);
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<IReadOnlyList<BackupJob>> ReadAsync(CancellationToken cancellationToken)
    {
        // A missing file reads as an empty list; nothing is created until the first save.
        if (!File.Exists(_filePath))
        {
            return Array.Empty<BackupJob>();
        }

        // Read errors propagate unwrapped; only malformed JSON is turned into
        // ConfigurationException.
        var json = await File.ReadAllTextAsync(_filePath, cancellationToken);
        try
        {
            // A file holding JSON null also reads as an empty list.
            return BackupJson.Deserialize<List<BackupJob>>(json) ?? [];
        }
        catch (JsonException exception)
        {
            throw new ConfigurationException(
                "Файл заданий повреждён и не читается. Восстановите его из копии рядом (" +
                Path.GetFileName(_filePath) + ".bak).",
                "Разбор «" + _filePath + "» не удался: " + exception.Message,
                exception);
        }
    }
}
