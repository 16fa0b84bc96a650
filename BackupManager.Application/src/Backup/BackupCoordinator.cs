using System.Runtime.CompilerServices;
using BackupManager.Application.Jobs;
using BackupManager.Application.Licensing;
using BackupManager.Application.Performance;
using BackupManager.Application.Reporting;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Model;
using Microsoft.Extensions.Logging;

namespace BackupManager.Application.Backup;

/// <summary>
/// Точка входа для запуска резервного копирования.
/// Держит блокировку заданий (задание не запускается повторно), не запускает копии отключённых
/// клиентов и проверяет лицензию перед каждым запуском.
/// </summary>
public sealed class BackupCoordinator
{
    private readonly BackupEngine _engine;
    private readonly JobLockManager _locks;
    private readonly ISettingsRepository _settings;
    private readonly BlockListGuard _blockList;
    /// <summary>License gate applied before a backup is launched. It is separate from the block-list.</summary>
    private readonly LicenseService _license;
    private readonly ILogger<BackupCoordinator> _logger;
    private readonly BackgroundPriority? _priority;

    public BackupCoordinator(BackupEngine engine, JobLockManager locks, ISettingsRepository settings,
        BlockListGuard blockList, LicenseService license,
        ILogger<BackupCoordinator> logger, BackgroundPriority? priority = null)
    {
        _engine = engine;
        _locks = locks;
        _settings = settings;
        _blockList = blockList;
        _license = license;
        _logger = logger;
        _priority = priority;
    }

    /// <summary>
    /// Uses the settings the caller has already loaded.
    /// </summary>
    Task<BlockedClient?> FindBlockAsync(BackupJob job, AppSettings settings, CancellationToken cancellationToken)
        => _blockList.FindBlockAsync(job, settings, cancellationToken);

    /// <summary>
    /// This public overload loads the settings itself on every call.
    /// </summary>
    public async Task<BlockedClient?> FindBlockAsync(BackupJob job, CancellationToken cancellationToken)
        => await FindBlockAsync(job, await _settings.GetAsync(cancellationToken), cancellationToken);

    /// <summary>
    /// Проверка права на копирование <i>без запуска</i>. Отказ сообщается службе лицензирования.
    /// Возвращает причину отказа или <c>null</c>, если копирование разрешено.
    /// </summary>
    public async Task<string?> CheckLicenseAsync(BackupJob job, CancellationToken cancellationToken)
    {
        var settings = await _settings.GetAsync(cancellationToken);
        var refusal = await _license.CheckJobAsync(job, settings, cancellationToken);
        // A refusal is reported here as well, even though no backup is started.
        if (refusal is not null) await _license.ReportRefusalAsync(job, settings, refusal, cancellationToken);
        return refusal;
    }

    /// <summary>Почему клиент не копирует — текст для пользователя.</summary>
    public static string DescribeBlock(BlockedClient block) =>
        // A blank or whitespace reason falls back to the generic message.
        string.IsNullOrWhiteSpace(block.Reason)
            ? $"Клиент «{block.ClientName}» отключён администратором, копии не выполняются."
            : $"Клиент «{block.ClientName}» отключён администратором: {block.Reason}";

    public bool IsRunning(Guid jobId) => _locks.IsRunning(jobId);
    public IReadOnlyCollection<Guid> RunningJobs => _locks.RunningJobs;

    public async Task<BackupStartResult> RunAsync(BackupJob job, BackupRunRequest request,
        IProgress<BackupProgress>? progress, CancellationToken cancellationToken)
    {
        // Disabled jobs are refused before the lock is requested, so they never take a lease.
        if (!job.Enabled)
        {
            _logger.LogInformation("Задание «{JobName}» отключено, запуск не выполняется", job.Name);
            return BackupStartResult.Refused(BackupStartRefusal.Disabled);
        }

        // A second run of the same job is skipped rather than started alongside the first.
        using var lease = await _locks.AcquireAsync(job.Id, cancellationToken);
        // A null lease means another run of this job holds the lock, and nothing further is done.
        if (lease is null)
        {
            _logger.LogWarning("Задание «{JobName}» уже выполняется или ждёт очереди — повторный запуск пропущен", job.Name);
            return BackupStartResult.Refused(BackupStartRefusal.AlreadyRunning);
        }

        // Settings are read once, after the lock is held, so the block check, the licence check
        // and the engine all work from the same snapshot.
        var settings = await _settings.GetAsync(cancellationToken);

        if (await FindBlockAsync(job, settings, cancellationToken) is { } block)
        {
            var why = DescribeBlock(block);

            _logger.LogWarning("Задание «{JobName}» не запущено: клиент «{Client}» отключён администратором (с {Since})",
                job.Name, block.ClientName, block.BlockedAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));

            return BackupStartResult.Refused(BackupStartRefusal.ClientBlocked, why);
        }

        // License gate: a refusal is logged, reported and returned to the caller.
        if (await _license.CheckJobAsync(job, settings, cancellationToken) is { } licenseRefusal)
        {
            _logger.LogWarning("Задание «{JobName}» не запущено: {Reason}", job.Name, licenseRefusal);
            await _license.ReportRefusalAsync(job, settings, licenseRefusal, cancellationToken);
            return BackupStartResult.Refused(BackupStartRefusal.LicenseRequired, licenseRefusal);
        }

        // Shadow copying is a full-version feature: the free edition runs the job without it,
        // whatever the job asks; a licence keeps the job's own setting.
        var forceNoVss = job.ShadowCopy != ShadowCopyMode.Off
            && (await _license.GetInfoAsync(cancellationToken)).IsFreeEdition;

        // The with expression builds a changed copy for this run, so the caller's job object keeps
        // its original shadow-copy mode.
        if (forceNoVss) job = job with { ShadowCopy = ShadowCopyMode.Off };

        // A null priority makes this a using over null, which is allowed, so the engine runs at
        // the current priority. Otherwise the priority scope is disposed after the engine returns
        // or throws.
        using (_priority?.Enter(settings.Performance.BackgroundPriority))
        {
            var run = await _engine.RunAsync(job, request, settings, progress, cancellationToken);
            // Started is true once the engine has returned, whatever the run result contains.
            return new BackupStartResult(Started: true, BackupStartRefusal.None, run);
        }
    }
}
