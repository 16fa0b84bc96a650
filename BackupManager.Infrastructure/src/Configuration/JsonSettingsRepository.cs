using System.Text.Json;
using BackupManager.Application.Serialization;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Model;
using Microsoft.Extensions.Logging;

namespace BackupManager.Infrastructure.Configuration;

/// <summary>
/// Репозиторий общих настроек в JSON-файле рядом с данными программы.
/// </summary>
/// <remarks>
/// Файл читается один раз и кешируется в памяти. Записывается через
/// <see cref="AtomicFileWriter"/>, как и прочие файлы данных.
/// </remarks>
public sealed class JsonSettingsRepository : ISettingsRepository
{
    private readonly string _filePath;
    private readonly ILogger<JsonSettingsRepository> _logger;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private AppSettings? _cached;

    public JsonSettingsRepository(IAppPaths paths, ILogger<JsonSettingsRepository> logger)
    {
        _filePath = Path.Combine(paths.ConfigDirectory, "settings.json");
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<AppSettings> GetAsync(CancellationToken cancellationToken)
    {
        // Lock-free fast path once the value is loaded; the reference is copied once so the check
        // and the return see the same object.
        var cached = _cached;
        if (cached is not null)
        {
            return cached;
        }

        await _lock.WaitAsync(cancellationToken);
        try
        {
            // Re-checked under the lock: another caller may have loaded the file while this one
            // waited.
            if (_cached is not null)
            {
                return _cached;
            }

            // A missing file gives defaults and caches them, so later calls do not touch the disk
            // until a save.
            if (!File.Exists(_filePath))
            {
                _cached = AppSettings.Default;
                return _cached;
            }

            var json = await File.ReadAllTextAsync(_filePath, cancellationToken);
            try
            {
                // A literal "null" document also falls back to defaults.
                _cached = BackupJson.Deserialize<AppSettings>(json) ?? AppSettings.Default;
            }
            catch (JsonException exception)
            {
                // Поврежденный файл настроек — не причина отказывать в запуске: применяются
                // значения по умолчанию, проблема попадает в журнал.
                _logger.LogError(exception, "Файл настроек {Path} повреждён, применяются значения по умолчанию", _filePath);
                _cached = AppSettings.Default;
            }

            return _cached;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <inheritdoc />
    public async Task SaveAsync(AppSettings settings, CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            // The cache is updated only after the write succeeds; if writing throws, readers keep
            // the previous settings.
            await AtomicFileWriter.WriteAsync(_filePath, BackupJson.Serialize(settings), cancellationToken);
            _cached = settings;
        }
        finally
        {
            _lock.Release();
        }
    }
}
