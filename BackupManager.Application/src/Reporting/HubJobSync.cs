/*
 * Pulls a hub-signed list of backup jobs from each reporting storage, checks it and merges it into
 * the local job repository, then publishes this machine's signed job state back to the same
 * folder. SyncAsync takes the semaphore, loads the local state file, and passes one immutable
 * HubJobSyncState through SyncRouteAsync for each deduplicated route. Each route runs ProcessAsync
 * (parsing, certificate and signature checks, serial ordering, then ApplyAsync) followed by
 * PublishStateAsync. The state is written locally once, after all routes, so if SyncAsync throws
 * or is cancelled, the previous state file stays as it was. The serial numbers and per-route
 * publish fingerprints kept in that state decide what is applied and uploaded on the next pass.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using BackupManager.Application.Jobs;
using BackupManager.Application.Licensing;
using BackupManager.Application.Serialization;
using BackupManager.Application.Storage;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Errors;
using BackupManager.Core.Model;
using BackupManager.Core.Security;
using BackupManager.Core.Storage;
using Microsoft.Extensions.Logging;

namespace BackupManager.Application.Reporting;

/// <summary>
/// Управляемые центром задания: на каждом хранилище центра лежит файл
/// <c>jobs</c> (список заданий, подписанный ключом центра, пароли — зашифрованные
/// ключом этого компьютера); этот сервис его читает, проверяет, применяет и пишет
/// состояние <c>jobs-state</c> (<c>.jobs.json</c>/<c>.jobs-state.json</c>).
/// </summary>
public sealed class HubJobSync
{
    /// <summary>Состояние применения лежит в данных программы: каждый пользователь
    /// применяет задания, присланные для его машины.</summary>
    private const string StateFileName = "hub-jobs-state.json";

    private readonly IJobRepository _jobs;
    private readonly ISecretStore _secrets;
    private readonly ISettingsRepository _settings;
    private readonly IStorageProviderFactory _storageFactory;
    /// <summary>
    /// Optional: when null, FreeEditionWarningAsync adds no free-edition warning to the applied
    /// message.
    /// </summary>
    private readonly LicenseService? _license;
    private readonly MachineIdentityService _machine;
    /// <summary>
    /// Optional: when null, jobs removed by the hub are deleted without touching any chain
    /// snapshot.
    /// </summary>
    private readonly IChainSnapshotStore? _chainSnapshots;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<HubJobSync> _logger;
    private readonly string _statePath;
    /// <summary>
    /// Serializes whole SyncAsync passes; GetState reads the file without taking it.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Holds route key plus stale serial already warned about; kept only in memory, so each pair
    /// warns once per process and again after a restart.
    /// </summary>
    private readonly HashSet<string> _staleWarned = new(StringComparer.Ordinal);

    /// <summary>Предел возраста состояния на хранилище: без перемен оно
    /// переписывается не чаще раза в сутки.</summary>
    private static readonly TimeSpan StateRefresh = TimeSpan.FromHours(24);

    public HubJobSync(
        IJobRepository jobs,
        ISecretStore secrets,
        ISettingsRepository settings,
        IStorageProviderFactory storageFactory,
        MachineIdentityService machine,
        IAppPaths paths,
        TimeProvider timeProvider,
        ILogger<HubJobSync> logger,
        IChainSnapshotStore? chainSnapshots = null,
        LicenseService? license = null)
    {
        _license = license;
        _jobs = jobs;
        _secrets = secrets;
        _settings = settings;
        _storageFactory = storageFactory;
        _machine = machine;
        _chainSnapshots = chainSnapshots;
        _timeProvider = timeProvider;
        _logger = logger;
        // Local path of the applied-serial state; WriteState uses a .tmp sibling next to it.
        _statePath = Path.Combine(paths.StateDirectory, StateFileName);
    }

    /// <summary>
    /// Версия программы, которая запущена на этом компьютере: пишется в состояние заданий.
    /// </summary>
    public string AppVersion { get; init; } =
        typeof(HubJobSync).Assembly.GetName().Version?.ToString(3) ?? string.Empty;

    /// <summary>
    /// Корни Program Files этого компьютера: по ним проверяются задания из центра
    /// (<see cref="ManagedJobRules.Problem"/>).
    /// </summary>
    public IReadOnlyList<string> ProgramFilesRoots { get; init; } =
        new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
            .Select(Environment.GetFolderPath)
            .Where(path => path.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>Состояние применения — для страницы управляемых заданий.</summary>
    public HubJobSyncState GetState()
        => ReadState();

    /// <summary>
    /// Проход по всем связанным хранилищам центра: читает файл заданий,
    /// проверяет подпись и применяет задания; пишет состояние на каждое хранилище.
    /// Ошибка одного хранилища не мешает остальным и не меняет состояние.
    /// </summary>
    public async Task SyncAsync(CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var settings = await _settings.GetAsync(cancellationToken);
            // With reporting off, nothing is read or published and the local state file is not
            // rewritten.
            if (!settings.Reporting.Enabled)
            {
                return;
            }

            // Routes come from every job's reporting targets plus the dedicated one; with none,
            // the pass ends before the machine key or the state file are touched.
            var routes = Routes(settings, await _jobs.GetAllAsync(cancellationToken));
            if (routes.Count == 0)
            {
                return;
            }

            var publicKey = await _machine.GetPublicKeyAsync(cancellationToken);
            // ReadState throws on a damaged file, which aborts the pass before any route is
            // contacted, so an unknown applied serial cannot let an older file be applied.
            var state = ReadState();
            foreach (var route in routes)
            {
                // State flows from one route to the next: once a serial is applied through one
                // route, the same file on a later route is skipped as already applied, not applied
                // twice.
                state = await SyncRouteAsync(route, settings, publicKey, state, cancellationToken);
            }

            // Written only after all routes, so applied serials and per-route publish records are
            // saved together.
            WriteState(state);
        }
        finally
        {
            _lock.Release();
        }
    }

    private static IReadOnlyList<StorageTarget> Routes(
        AppSettings settings, IReadOnlyList<BackupJob> jobs)
    {
        var routes = jobs.SelectMany(job => ReportingStorage.RoutesForJob(settings.Reporting, job)).ToList();
        var dedicated = ReportingStorage.Dedicated(settings.Reporting);
        if (dedicated is not null)
        {
            // The dedicated target is appended after the job routes, so when a job already points
            // at the same place, the job's target is the one kept.
            routes.Add(dedicated);
        }

        // Duplicates collapse on RouteKey, keeping the first occurrence. Example: two jobs on host
        // nas, port 22, user backup, root /r give one route.
        return routes.GroupBy(RouteKey, StringComparer.Ordinal).Select(group => group.First()).ToList();
    }

    /// <summary>
    /// Identity of a storage location: kind, host, port, user and root path. Other StorageTarget
    /// fields affect neither deduplication, publish fingerprints nor stale-serial warnings.
    /// </summary>
    private static string RouteKey(StorageTarget target)
        => $"{target.Kind}|{target.Host}:{target.Port}|{target.Username}|{target.RemoteRootPath}";

    /// <summary>
    /// Одно хранилище: папка отчётов, лимит размера, чтение с проверкой подписи
    /// (см. <see cref="ProcessAsync"/>) и публикация состояния.
    /// </summary>
    private async Task<HubJobSyncState> SyncRouteAsync(
        StorageTarget route,
        AppSettings settings,
        string publicKey,
        HubJobSyncState state,
        CancellationToken cancellationToken)
    {
        try
        {
            // A new provider per route, disposed when the route is done, including on failure.
            await using var provider = await _storageFactory.CreateAsync(route, cancellationToken);
            var folder = ReportingStorage.ReportsFolder(route);

            // The jobs file name is derived from the machine name and public key, so each machine
            // reads only its own file; the state file below uses the same scheme.
            var jobsPath = RemotePath.Combine(folder, ClientIdentity.FileNameFor(_machine.MachineName, publicKey, ".jobs.json"));

            // Лимит размера до скачивания: файл больше предела — не от центра.
            var info = await provider.GetFileInfoAsync(jobsPath, cancellationToken);
            // MaxJobsFileBytes is 4 MiB (4,194,304 bytes); a larger file is refused from its
            // reported size without downloading. A missing file (info null) skips processing, but
            // state is still published below.
            if (info is not null && info.SizeBytes > MaxJobsFileBytes)
            {
                state = Failed(state, null, $"Файл заданий на {route.Host} весит {info.SizeBytes} байт — больше предела {MaxJobsFileBytes}: не от центра, не принят.");
            }
            else if (info is not null)
            {
                var text = await DownloadTextAsync(provider, jobsPath, cancellationToken);
                state = await ProcessAsync(text, provider, folder, route, settings, publicKey, state, cancellationToken);
            }

            // Publishing follows every outcome that returns normally, including a size refusal and
            // a missing file, so the hub sees the current status.
            return await PublishStateAsync(provider, folder, route, settings, publicKey, state, cancellationToken);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Any non-cancellation failure, such as a connection or download error or an
            // IOException from applying, is logged, and the state reached so far is returned. If
            // ProcessAsync already applied a file and only publishing failed, that applied serial
            // is kept.
            _logger.LogWarning(error, "Задания из центра не проверены на хранилище отчётов {Host}:{Port}", route.Host, route.Port);
            return state;
        }
    }

    /// <summary>
    /// Разбор, проверка и применение одного файла заданий.
    /// </summary>
    private async Task<HubJobSyncState> ProcessAsync(
        string text,
        IStorageProvider provider,
        string folder,
        StorageTarget route,
        AppSettings settings,
        string publicKey,
        HubJobSyncState state,
        CancellationToken cancellationToken)
    {
        // When the hub may not manage jobs, nothing in the file is checked; the Disabled status is
        // still published so the hub can show it.
        if (!settings.Reporting.AllowHubJobManagement)
        {
            // Logged only on the transition into Disabled, not on every pass.
            if (state.Status != HubJobSyncStatuses.Disabled)
            {
                _logger.LogInformation("Центр прислал задания для этого компьютера, но менять задания ему не разрешено (Настройки → Центр отчётов → «Задания может менять центр»). Файл не применён");
            }

            return state with
            {
                Status = HubJobSyncStatuses.Disabled,
                Message = "Центр прислал задания, но на компьютере не разрешено менять задания из центра: Настройки → Центр отчётов → «Задания может менять центр».",
            };
        }

        // После повторного разрешения состояние возвращается к обычному
        // (последнее применённое или «ждём»), а текущий файл применяется заново.
        if (state.Status == HubJobSyncStatuses.Disabled)
        {
            // Re-enabling resets the status to Applied or Idle and clears FailedSerial, so a
            // previously failed serial is retried. It also sets ReapplyCurrent, so a file with the
            // already applied serial is applied again below.
            state = state with
            {
                Status = state.AppliedSerial > 0 ? HubJobSyncStatuses.Applied : HubJobSyncStatuses.Idle,
                Message = null,
                FailedSerial = null,
                ReapplyCurrent = true,
            };
        }

        ManagedJobsFile? envelope;
        try
        {
            envelope = BackupJson.Deserialize<ManagedJobsFile>(text);
        }
        catch (JsonException error)
        {
            return Failed(state, null, $"Файл заданий от центра на {route.Host} не разобран: {error.Message}");
        }

        // Only schema version 1 is accepted; a JSON null document lands here too, with an empty
        // version in the message.
        if (envelope is null || envelope.SchemaVersion != 1)
        {
            return Failed(state, null,
                $"Файл заданий от центра неизвестного вида (версия {envelope?.SchemaVersion}): обновите программу.");
        }

        // The certificate comes from hub-ca.crt in the same folder and is disposed after the
        // checks; it counts only through the thumbprint configured locally.
        using (var authority = await TryReadAuthorityAsync(provider, folder, cancellationToken))
        {
            if (authority is null)
            {
                return Failed(state, null, "Рядом с файлом заданий нет сертификата центра «hub-ca.crt»: файл не принят.");
            }

            // Отпечаток центра задаётся в настройках: без него файл не принимается —
            // управлять компьютером может только центр с этим сертификатом, даже
            // если сертификат рядом с файлом подменят.
            var expected = CertificateThumbprint.Normalize(settings.Reporting.HubJobsThumbprint);
            var actual = CertificateThumbprint.Compute(authority);
            // The actual thumbprint is computed first but compared only once a configured one
            // exists; with none configured, every file is refused.
            if (expected is null)
            {
                return Failed(state, null,
                    "Не указан отпечаток центра: скопируйте его со страницы этого компьютера в центре отчётов и вставьте в программе: Настройки → Центр отчётов, рядом с «Задания может менять центр».");
            }

            if (!CertificateThumbprint.Matches(expected, actual))
            {
                _logger.LogError("Файл заданий на {Host} подписан не тем центром: в настройках отпечаток {Expected}, у подписавшего {Actual}. Не применён",
                    route.Host, CertificateThumbprint.ForDisplay(expected), CertificateThumbprint.ForDisplay(actual));
                return Failed(state, null, $"Файл заданий подписан другим центром (отпечаток {CertificateThumbprint.ForDisplay(actual)}), не применён. Если центр переустановили, сверьте и вставьте его новый отпечаток.");
            }

            // The signature is checked after the thumbprint, so a valid signature from a different
            // certificate is still refused by the thumbprint check above.
            if (!ManagedJobsSignature.VerifyJobs(envelope, authority))
            {
                _logger.LogError("Подпись файла заданий на {Host} неверна: файл подменён или повреждён. Не применён", route.Host);
                return Failed(state, null, "Подпись файла заданий неверна: файл подменён или повреждён, не применён.");
            }
        }

        ManagedJobsPayload? payload;
        try
        {
            // The payload is parsed only after the envelope has passed the signature check.
            payload = BackupJson.Deserialize<ManagedJobsPayload>(envelope.Payload);
        }
        catch (JsonException error)
        {
            return Failed(state, null, $"Задания в файле от центра не разобраны: {error.Message}");
        }

        var keyTag = ClientIdentity.KeyTag(publicKey);
        // The payload names the machine key it was made for. A file for another key fails with its
        // serial stored as FailedSerial, but this check runs before the FailedSerial comparison,
        // so it fails again each pass (logged once while the message stays the same).
        if (payload is null || !string.Equals(payload.MachineKeyTag, keyTag, StringComparison.Ordinal))
        {
            return Failed(state, payload?.Serial,
                $"Файл заданий выписан другой машине (метка ключа {payload?.MachineKeyTag}, у этой — {keyTag}), не применён.");
        }

        // Only a newer serial goes on, or the same one when ReapplyCurrent is set. Example: with
        // AppliedSerial 7, file 6 is skipped with a one-time warning, file 7 is skipped silently,
        // and file 8 goes on.
        if (payload.Serial < state.AppliedSerial
            || (payload.Serial == state.AppliedSerial && !state.ReapplyCurrent))
        {
            // Устаревший файл (откат или запасной путь со старым файлом) не
            // применяется; предупреждение — одно на хранилище и номер за запуск.
            if (payload.Serial < state.AppliedSerial)
            {
                var warningKey = $"{RouteKey(route)}|{payload.Serial}";
                if (_staleWarned.Add(warningKey))
                {
                    _logger.LogWarning("На {Host} лежит устаревший файл заданий (№{Old}, применён №{Applied}): попытка отката или запасной путь со старым файлом, не применён",
                        route.Host, payload.Serial, state.AppliedSerial);
                }
            }

            return state;
        }

        // A serial that already failed to apply is not retried each pass. A new serial lets it run
        // again, as does a reset of FailedSerial by Failed with null or by re-enabling.
        if (payload.Serial == state.FailedSerial)
        {
            return state;
        }

        try
        {
            // applied counts every incoming job, not only the changed ones.
            var (applied, removed) = await ApplyAsync(payload, keyTag, cancellationToken);
            var note = $"Применено заданий из центра: {applied}" + (removed > 0 ? $", убрано: {removed}" : string.Empty);
            // The free-edition note, when present, starts with a space and follows the full stop.
            note += "." + await FreeEditionWarningAsync(payload.Jobs, cancellationToken);
            _logger.LogInformation("Задания из центра №{Serial} применены: {Message}", payload.Serial, note);
            return state with
            {
                Status = HubJobSyncStatuses.Applied,
                AppliedSerial = payload.Serial,
                AppliedAtUtc = _timeProvider.GetUtcNow(),
                FailedSerial = null,
                ReapplyCurrent = false,
                Message = note,
            };
        }
        catch (BackupManagerException error)
        {
            _logger.LogError("Задания из центра №{Serial} не применены: {Message} {Details}", payload.Serial, error.UserMessage, error.TechnicalDetails);
            // Expected failures store the serial as FailedSerial and clear ReapplyCurrent, so the
            // same file is not retried.
            return Failed(state, payload.Serial, error.UserMessage) with { ReapplyCurrent = false };
        }
        catch (Exception error) when (error is not OperationCanceledException and not IOException and not UnauthorizedAccessException)
        {
            // Ошибка в содержимом файла перезапуском не чинится: она идёт на
            // страницу и в журнал с именем типа.
            _logger.LogError(error, "Задания из центра №{Serial} не применены из-за ошибки в файле", payload.Serial);
            // IOException, UnauthorizedAccessException and cancellation are not caught here: they
            // reach SyncRouteAsync with FailedSerial unset, so the file is tried again next pass.
            return Failed(state, payload.Serial, $"Файл заданий №{payload.Serial} не применён: {error.GetType().Name}: {error.Message}")
                with { ReapplyCurrent = false };
        }
    }

    /// <summary>
    /// К сообщению о применении — предупреждение бесплатной редакции: какие
    /// включённые задания из центра без лицензии не выполняются
    /// (<see cref="BackupManager.Core.Licensing.FreeEdition"/>).
    /// </summary>
    private async Task<string> FreeEditionWarningAsync(
        IReadOnlyList<BackupJob> applied, CancellationToken cancellationToken)
    {
        // No license service, or a licensed edition, means no warning.
        if (_license is null || !(await _license.GetInfoAsync(cancellationToken)).IsFreeEdition)
        {
            return string.Empty;
        }

        // Runnability is computed over all jobs now stored, local ones included, and only enabled
        // jobs from the applied file are listed.
        var all = await _jobs.GetAllAsync(cancellationToken);
        var runnable = BackupManager.Core.Licensing.FreeEdition.RunnableJobs(all);
        var blocked = applied
            .Where(job => job.Enabled && !runnable.Contains(job.Id))
            .Select(job => "«" + job.Name + "»")
            .ToList();
        return blocked.Count == 0
            ? string.Empty
            : " Лицензии нет — бесплатная редакция: не выполняются " + string.Join(", ", blocked)
              + " (платные возможности или больше 3 простых заданий).";
    }

    /// <summary>
    /// Every failure goes through here: Status becomes Error and FailedSerial is overwritten, so a
    /// null serial also clears an earlier failed serial and lets it be tried again later.
    /// </summary>
    private HubJobSyncState Failed(HubJobSyncState state, long? serial, string message)
    {
        // Одна запись в журнал на смену причины, а не на каждую проверку.
        if (!string.Equals(state.Message, message, StringComparison.Ordinal))
        {
            _logger.LogWarning("Задания из центра: {Message}", message);
        }

        return state with { Status = HubJobSyncStatuses.Error, Message = message, FailedSerial = serial };
    }

    /// <summary>
    /// Сверка: задание центра заменяет одноимённое по идентификатору задание
    /// центра или заводится новым; задание, которое убрал центр, уходит вместе
    /// со своими паролями. Задания, заведённые на компьютере, центр не меняет.
    /// </summary>
    private async Task<(int Applied, int Removed)> ApplyAsync(
        ManagedJobsPayload payload, string keyTag, CancellationToken cancellationToken)
    {
        // Null lists inside a signed file are refused before anything else, so later steps can
        // enumerate them without checks.
        if (payload.Jobs is null || payload.Secrets is null ||
            payload.Jobs.Any(job => job is null || job.Sources is null || job.Storage is null || job.AdditionalStorages is null))
        {
            throw new ConfigurationException(
                "Файл заданий от центра неполный (в задании нет источников или хранилища): не применён. Обновите центр.",
                $"Файл заданий №{payload.Serial}: пустые списки в подписанном файле.");
        }

        // Every incoming job is marked hub-managed whatever the file says; on later syncs, this
        // flag drives removal, orphan-secret cleanup and the collision check below.
        var incoming = payload.Jobs.Select(job => job with { ManagedByHub = true }).ToList();

        // Общие правила для заданий из центра — ManagedJobRules.
        var shapeProblem = ManagedJobRules.Problem(incoming, ProgramFilesRoots);
        // Checks across the whole set, using ProgramFilesRoots, run before per-job validation.
        // Either failure throws ConfigurationException, which ProcessAsync records as
        // FailedSerial.
        if (shapeProblem is not null)
        {
            throw new ConfigurationException(shapeProblem, $"Файл заданий №{payload.Serial}.");
        }

        // Каждое задание проверяется до сохранения.
        foreach (var job in incoming)
        {
            try
            {
                JobValidator.EnsureValid(job);
            }
            catch (BackupManagerException error)
            {
                // Wrapping adds the job name to the user message and keeps the technical details
                // and the inner exception.
                throw new ConfigurationException("Задание «" + job.Name + "»: " + error.UserMessage, error.TechnicalDetails, error);
            }
        }
        var existing = await _jobs.GetAllAsync(cancellationToken);
        // Existing jobs are indexed by Id, both to detect collisions with local jobs and to pass
        // each job's stored version to PinLegacyFolder.
        var existingById = existing.ToDictionary(job => job.Id);
        foreach (var job in incoming)
        {
            // A hub job may replace only a job that is itself hub-managed; matching a local job's
            // Id refuses the whole file.
            if (existingById.TryGetValue(job.Id, out var home) && !home.ManagedByHub)
            {
                throw new ConfigurationException(
                    $"Задание «{job.Name}» из центра совпадает по идентификатору с заданием «{home.Name}», заведённым на компьютере: " +
                    "центр не меняет задания компьютера.",
                    $"Id {job.Id}.");
            }
        }

        // Пароли расшифровываются ключом этой машины до любых сохранений.
        var secrets = new List<(string, string)>();
        // Only secrets referenced by incoming jobs are considered; other entries in the payload
        // are ignored and never stored.
        var referenced = incoming.SelectMany(ManagedJobRules.SecretIds).ToHashSet(StringComparer.Ordinal);
        foreach (var secret in payload.Secrets.Where(secret => referenced.Contains(secret.SecretId)))
        {
            // Центр пишет только свои пароли: иной идентификатор — отказ до сохранений.
            if (!secret.SecretId.StartsWith("hubjob.", StringComparison.Ordinal))
            {
                throw new ConfigurationException(
                    $"Пароль «{secret.SecretId}» в файле от центра не из центра: центр пишет только пароли на «hubjob.».",
                    $"Файл заданий №{payload.Serial}.");
            }

            // Each id also goes through SecretIds.EnsureNotInternal before decryption.
            Core.Security.SecretIds.EnsureNotInternal(secret.SecretId, "Задания из центра");
            try
            {
                // The context for OpenSealedAsync is built from the secret id and this machine's
                // key tag. A CryptographicException here refuses the whole file before any save.
                secrets.Add((secret.SecretId,
                    await _machine.OpenSealedAsync(secret.Sealed, MachineSecretBox.Context(secret.SecretId, keyTag), cancellationToken)));
            }
            catch (CryptographicException error)
            {
                throw new ConfigurationException(
                    "Пароль «" + secret.SecretId + "» не расшифрован: он зашифрован не для ключа этой машины или повреждён. Центр перешифрует пароли, когда получит свежий паспорт машины.",
                    $"Файл заданий №{payload.Serial}: {error.Message}",
                    error);
            }
        }

        // Убранные — задания центра, которых нет в пришедшем файле.
        var previousManaged = existing.Where(job => job.ManagedByHub).ToList();
        var incomingIds = incoming.Select(job => job.Id).ToHashSet();
        // Removal is computed from the snapshot read before saving: hub-managed jobs whose Id is
        // absent from the file.
        var removed = previousManaged.Where(job => !incomingIds.Contains(job.Id)).ToList();

        // Writes start only here, after every check and decryption has passed; secrets are stored
        // before the jobs that reference them.
        foreach (var (id, value) in secrets)
        {
            await _secrets.SetAsync(id, value, cancellationToken);
        }

        foreach (var job in incoming)
        {
            existingById.TryGetValue(job.Id, out var home);
            // Each job is saved through PinLegacyFolder with its previously stored version, which
            // is null for a new job.
            await _jobs.SaveAsync(JobRemoteFolder.PinLegacyFolder(home, job), cancellationToken);
        }

        foreach (var job in removed)
        {
            // Deleting a removed job also drops its chain snapshot when a snapshot store was
            // supplied.
            await _jobs.DeleteAsync(job.Id, cancellationToken);
            // снимок цепочки убранного задания
            if (_chainSnapshots is not null) await _chainSnapshots.DeleteAsync(job.Id, cancellationToken);
            _logger.LogInformation("Задание «{Name}» убрано центром", job.Name);
        }

        // Пароли прежних заданий центра, которые больше ничем не используются, удаляются.
        var stillUsed = (await _jobs.GetAllAsync(cancellationToken))
            .SelectMany(ManagedJobRules.SecretIds).ToHashSet(StringComparer.Ordinal);
        // Candidates are hubjob. secrets of the previously hub-managed jobs that no job now
        // stored, hub or local, references; each is deleted once. Example: old job A used
        // hubjob.a, the new file keeps A with hubjob.b, so hubjob.a is deleted.
        foreach (var orphan in previousManaged.SelectMany(ManagedJobRules.SecretIds)
                     .Where(id => id.StartsWith("hubjob.", StringComparison.Ordinal) && !stillUsed.Contains(id))
                     .Distinct(StringComparer.Ordinal))
        {
            await _secrets.DeleteAsync(orphan, cancellationToken);
        }

        // Counts are all incoming jobs and the removed ones.
        return (incoming.Count, removed.Count);
    }

    /// <summary>
    /// Состояние применения на это хранилище: при перемене содержимого — сразу,
    /// без перемен — не чаще раза в сутки.
    /// </summary>
    private async Task<HubJobSyncState> PublishStateAsync(
        IStorageProvider provider,
        string folder,
        StorageTarget route,
        AppSettings settings,
        string publicKey,
        HubJobSyncState state,
        CancellationToken cancellationToken)
    {
        // The state describes every stored job, local and hub-managed alike.
        var all = await _jobs.GetAllAsync(cancellationToken);
        var payload = new MachineJobsState
        {
            MachineName = _machine.MachineName,
            MachineKeyTag = ClientIdentity.KeyTag(publicKey),
            AppVersion = AppVersion,
            ReportedAtUtc = DateTimeOffset.UnixEpoch,
            ManagementAllowed = settings.Reporting.AllowHubJobManagement,
            AppliedSerial = state.AppliedSerial,
            AppliedAtUtc = state.AppliedAtUtc,
            Status = state.Status,
            Message = state.Message,
            FailedSerial = state.FailedSerial,
            Jobs = all.Select(Describe).ToList(),
        };

        // Отпечаток по содержимому без метки времени: без перемен файл не переписывается.
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(BackupJson.Serialize(payload))));
        var key = RouteKey(route);
        var now = _timeProvider.GetUtcNow();
        // ReportedAtUtc is fixed to the Unix epoch for hashing, so the fingerprint changes only
        // with content. The upload is skipped when this route has the same fingerprint and it is
        // younger than StateRefresh (24 hours). Example: published unchanged at 10:00, it is
        // skipped at 09:59 next day and rewritten at 10:00.
        if (state.Published.TryGetValue(key, out var previous)
            && previous.Fingerprint == fingerprint
            && now - previous.AtUtc < StateRefresh)
        {
            return state;
        }

        // The real report time is set only in the copy that the machine key signs.
        var file = await _machine.SignJobsStateAsync(
            BackupJson.Serialize(payload with { ReportedAtUtc = now }), cancellationToken);
        var bytes = Encoding.UTF8.GetBytes(BackupJson.Serialize(file));
        var path = RemotePath.Combine(folder, ClientIdentity.FileNameFor(_machine.MachineName, publicKey, ".jobs-state.json"));

        // The file is uploaded under a .tmp name and then renamed, so a reader does not see a
        // half-written state file.
        await provider.EnsureDirectoryAsync(folder, cancellationToken);
        var temporary = path + ".tmp";
        using (var source = new MemoryStream(bytes))
        {
            await provider.UploadAsync(source, temporary, bytes.Length, null, cancellationToken);
        }

        await provider.RenameAsync(temporary, path, cancellationToken);

        // The publish record goes into a new dictionary, leaving the incoming state unchanged, and
        // is recorded only after the rename succeeded.
        var published = new Dictionary<string, PublishedState>(state.Published, StringComparer.Ordinal)
        {
            [key] = new PublishedState(fingerprint, now),
        };
        return state with { Published = published };
    }

    /// <summary>Состояние задания для страницы центра: только отображаемое.</summary>
    public static MachineJobInfo Describe(BackupJob job)
    {
        // Sources become one string joined by "; ": file paths, then one entry for a database,
        // then the 1C bases description when any bases exist.
        var sources = string.Join("; ", job.Sources.Select(source => source.Path)
            .Concat(job.Database is null
                ? Array.Empty<string>()
                : new[] { $"базы {job.Database.Kind} на {job.Database.Server}" })
            .Concat(job.OneC?.Bases is { Count: > 0 }
                ? new[] { job.OneC.Describe() }
                : Array.Empty<string>()));

        return new MachineJobInfo
        {
            Id = job.Id,
            Name = job.Name,
            Enabled = job.Enabled,
            ManagedByHub = job.ManagedByHub,
            ClientName = job.ClientName,
            Sources = sources,
            Storage = string.Join("; ", job.AllStorages.Select(storage => storage.Describe())),
            Schedule = DescribeSchedule(job.Schedule),
        };
    }

    /// <summary>Расписание по-русски — для центра.</summary>
    private static string DescribeSchedule(ScheduleDefinition schedule)
    {
        // The first time is TimeOfDay, followed by ExtraTimesOfDay, all as hh:mm. Example: Daily
        // at 08:00 with an extra 20:00 gives "ежедневно в 08:00, 20:00".
        var times = string.Join(", ", new[] { schedule.TimeOfDay }.Concat(schedule.ExtraTimesOfDay).Select(time => time.ToString("hh\\:mm")));
        // EveryNHoursMinutes shows only the start time; an unlisted kind falls back to its enum
        // name.
        return schedule.Kind switch
        {
            ScheduleKind.Manual => "только вручную",
            ScheduleKind.Daily => "ежедневно в " + times,
            ScheduleKind.Weekly => "в " + times + ", дни: " + string.Join(", ", schedule.DaysOfWeek.Select(DayName)),
            ScheduleKind.Monthly => $"ежемесячно {schedule.DayOfMonth} числа в {times}",
            ScheduleKind.EveryNHoursMinutes => $"каждые {schedule.IntervalMinutes} мин, начиная с {schedule.TimeOfDay:hh\\:mm}",
            ScheduleKind.EveryNDays => $"раз в {schedule.IntervalDays} дн. в {times}",
            ScheduleKind.EveryNMonths => $"раз в {schedule.IntervalMonths} мес., {schedule.DayOfMonth} числа в {times}",
            _ => schedule.Kind.ToString(),
        };
    }

    /// <summary>
    /// Sunday and any unmatched value take the default arm.
    /// </summary>
    private static string DayName(DayOfWeek day) => day switch
    {
        DayOfWeek.Monday => "пн",
        DayOfWeek.Tuesday => "вт",
        DayOfWeek.Wednesday => "ср",
        DayOfWeek.Thursday => "чт",
        DayOfWeek.Friday => "пт",
        DayOfWeek.Saturday => "сб",
        _ => "вс",
    };

    /// Лимит размера файла заданий на хранилище отчётов.
    private const long MaxJobsFileBytes = 4L * 1024 * 1024;

    /// <summary>Лимит размера сертификата центра <c>hub-ca.crt</c> (PEM) рядом с файлом заданий.</summary>
    private const long MaxAuthorityBytes = 64L * 1024;

    /// <summary>
    /// Returns null when hub-ca.crt is missing, is larger than MaxAuthorityBytes (64 KiB, 65,536
    /// bytes) or is not parseable as PEM; download errors still propagate to the route's handler.
    /// </summary>
    private static async Task<X509Certificate2?> TryReadAuthorityAsync(IStorageProvider provider, string folder, CancellationToken cancellationToken)
    {
        var path = RemotePath.Combine(folder, "hub-ca.crt");

        var info = await provider.GetFileInfoAsync(path, cancellationToken);
        if (info is null || info.SizeBytes > MaxAuthorityBytes)
        {
            return null;
        }

        var text = await DownloadTextAsync(provider, path, cancellationToken);
        try
        {
            return X509Certificate2.CreateFromPem(text);
        }
        catch (Exception error) when (error is CryptographicException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the whole file into memory and decodes it as UTF-8; callers check the size first.
    /// </summary>
    private static async Task<string> DownloadTextAsync(IStorageProvider provider, string path, CancellationToken cancellationToken)
    {
        using var buffer = new MemoryStream();
        await provider.DownloadAsync(path, buffer, null, cancellationToken);
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>
    /// A missing file, or a file holding JSON null, gives a fresh default state.
    /// </summary>
    private HubJobSyncState ReadState()
    {
        try
        {
            return File.Exists(_statePath)
                ? BackupJson.Deserialize<HubJobSyncState>(File.ReadAllText(_statePath)) ?? new HubJobSyncState()
                : new HubJobSyncState();
        }
        catch (Exception error) when (error is IOException or JsonException)
        {
            // Испорченное состояние нельзя терпеть тихо: потерянный номер заставит
            // перезаписать свежий файл центра старым — пользователь должен видеть почему.
            _logger.LogError(error, "Состояние заданий из центра {Path} не прочитано: номер применённого файла неизвестен", _statePath);
            throw new ConfigurationException(
                "Состояние заданий из центра не прочитано — задания из центра не применяются, пока файл не исправлен.",
                _statePath + ": " + error.Message,
                error);
        }
    }

    /// <summary>
    /// Written to a .tmp file and moved over the old one, so an interrupted write leaves the
    /// previous file intact instead of a truncated one that ReadState would refuse.
    /// </summary>
    private void WriteState(HubJobSyncState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
        var temporary = _statePath + ".tmp";
        File.WriteAllText(temporary, BackupJson.Serialize(state));
        File.Move(temporary, _statePath, overwrite: true);
    }
}
