/*
 * Every call reports the free edition. GetInfoAsync derives a machine code from hardware facts,
 * saves the facts when they change and describes the free edition. CheckJobAsync turns the
 * free-edition rules into a per-job refusal, and ReportRefusalAsync logs that refusal and may
 * queue a report. SetKeyAsync and CheckOnlineAsync always return Accepted = false. All reads and
 * writes of license.json pass through one semaphore. Methods that return info call GetInfoAsync
 * only after releasing it, because SemaphoreSlim is not reentrant and a nested wait would block
 * forever.
 */
using System.Security.Cryptography;
using System.Text;
using BackupManager.Application.Reporting;
using BackupManager.Application.Serialization;
using BackupManager.Core;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Licensing;
using BackupManager.Core.Model;
using Microsoft.Extensions.Logging;

namespace BackupManager.Application.Licensing;

/// <summary>
/// Лицензия этого компьютера. Ключи изготовитель подписывает своим ключом, а ключа проверки в
/// программе нет: введённый или найденный на сайте ключ не принимается, разрешение центра тоже,
/// и программа работает бесплатной редакцией (<see cref="FreeEdition"/>): задания «Файлы и папки»,
/// одно хранилище, не больше трёх простых заданий, без теневой копии.
/// </summary>
public sealed class LicenseService
{
    /// <summary>
    /// Shared wording for the key-entry result, the online-check result and the warning log.
    /// </summary>
    private const string NoVerificationKey =
        "в этой сборке программы нет ключа проверки изготовителя, подпись ключа проверить нечем";
    /// <summary>
    /// Appended to every refusal from CheckJobAsync and shown as Advice in the free-edition info.
    /// </summary>
    private const string FullVersionAdvice =
        "Полная версия — ключ с сайта DralaRex (сейчас — бесплатный ранний доступ), ключ в «Настройки → Лицензия» или подключение к центру отчётов.";
    /// <summary>Повтор отчёта центру об одном и том же отказе — не чаще раза в сутки.</summary>
    private static readonly TimeSpan RefusalReportInterval = TimeSpan.FromDays(1);

    private readonly IHardwareFacts _hardware;
    private readonly ILicenseOnlineService _online;
    private readonly IJobRepository _jobs;
    private readonly ReportOutbox _outbox;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<LicenseService> _logger;
    private readonly string _statePath;
    /// <summary>
    /// Serialises read-modify-write of the state file so concurrent callers cannot overwrite each
    /// other's changes.
    /// </summary>
    private readonly SemaphoreSlim _stateLock = new(1, 1);
    /// <summary>
    /// Last report time per job and refusal text. It lives in memory only, so the once-a-day limit
    /// resets when the service is recreated, and each distinct pair adds an entry.
    /// </summary>
    private readonly Dictionary<(Guid JobId, string Refusal), DateTimeOffset> _reported = new();

    public LicenseService(IAppPaths paths, IHardwareFacts hardware, ILicenseOnlineService online, IJobRepository jobs,
        ReportOutbox outbox, TimeProvider timeProvider, ILogger<LicenseService> logger)
    {
        _hardware = hardware;
        _online = online;
        _jobs = jobs;
        _outbox = outbox;
        _timeProvider = timeProvider;
        _logger = logger;
        _statePath = Path.Combine(paths.StateDirectory, "license.json");
    }

    /// <summary>
    /// Three version parts of the assembly, or 1.0.0 when it has none. It is sent to the licence
    /// service and put into reports.
    /// </summary>
    public string AppVersion { get; init; } = typeof(LicenseService).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    public async Task<LicenseInfo> GetInfoAsync(CancellationToken cancellationToken)
    {
        await _stateLock.WaitAsync(cancellationToken);
        try
        {
            var state = ReadState();
            var (code, kind, known) = MachineCode(state);
            // Facts are written back only when they differ from the stored list under
            // SequenceEqual, so repeated calls do not rewrite the file. This is also where a newly
            // created installation id is first saved.
            if (!SameFacts(known, state.KnownHardware))
                WriteState(state with { KnownHardware = known });
            return Describe(state, code, kind);
        }
        finally
        {
            _stateLock.Release();
        }
    }

    /// <summary>Причина, по которой лицензия не даёт выполнить задание, или <c>null</c>.</summary>
    public async Task<string?> CheckJobAsync(BackupJob job, AppSettings settings, CancellationToken cancellationToken)
    {
        if ((await GetInfoAsync(cancellationToken)).CanBackup)
            return null;

        // The job must pass its own free-edition checks. Only then is it tested against the ids
        // that FreeEdition.RunnableJobs returns for all stored jobs.
        var problem = FreeEdition.Problem(job);
        if (problem is null && !FreeEdition.RunnableJobs(await _jobs.GetAllAsync(cancellationToken)).Contains(job.Id))
            problem = "Бесплатная редакция выполняет не больше трёх простых заданий, это задание — сверх них.";
        // Every refusal carries the full-version advice; null means the job may run.
        return problem is null ? null : $"{problem} {FullVersionAdvice}";
    }

    /// <summary>
    /// Отказ попадает в журнал и, когда включено подключение к центру, в отчёт центру —
    /// один раз в сутки на задание и причину.
    /// </summary>
    public async Task ReportRefusalAsync(BackupJob job, AppSettings settings, string refusal, CancellationToken cancellationToken)
    {
        var now = _timeProvider.GetUtcNow();
        // The check and the timestamp update share one lock, so two simultaneous identical
        // refusals give one log entry and one report. The time is recorded before logging and
        // enqueueing, so a failed enqueue still suppresses repeats. Example: after a report at
        // 10:00, the same pair is skipped until 10:00 the next day, since exactly one day is no
        // longer less than the interval.
        lock (_reported)
        {
            if (_reported.TryGetValue((job.Id, refusal), out var last) && now - last < RefusalReportInterval)
                return;
            _reported[(job.Id, refusal)] = now;
        }

        _logger.LogWarning("Лицензия: задание «{JobName}» не выполняется: {Reason}", job.Name, refusal);
        // With reporting off, the refusal only reaches the log.
        if (!settings.Reporting.Enabled)
            return;

        // StorageHost is built from job.Storage alone, not from additional storages.
        await _outbox.EnqueueAsync(new BackupReport
        {
            ReportId = Guid.NewGuid(), CreatedAtUtc = now, CompletedAtUtc = now, Kind = ReportKind.SystemAlert,
            ClientName = job.ClientName, MachineName = Environment.MachineName, AppVersion = AppVersion,
            JobId = job.Id, JobName = job.Name, Status = BackupStatus.Failed,
            ErrorCategory = ErrorCategory.LicenseRequired, ErrorMessage = refusal,
            TechnicalDetails = "Компонент: лицензия.",
            StorageHost = $"{job.Storage.Host}:{job.Storage.Port}"
        }, cancellationToken);
    }

    /// <summary>
    /// Разрешение центра подписано ключом изготовителя, которого в программе нет: здесь оно не
    /// запрашивается и не принимается, папка отчётов не читается.
    /// </summary>
    public Task OfferGrantAsync(IStorageProvider provider, string reportsFolder, CancellationToken cancellationToken)
        => Task.CompletedTask;

    /// <summary>Введённый ключ: не принимается и не сохраняется — его подпись проверить нечем.</summary>
    public async Task<LicenseKeyResult> SetKeyAsync(string? key, CancellationToken cancellationToken)
    {
        // Blank input gets a hint and no log entry. Any other text is rejected with a warning, and
        // the key is never stored.
        var message = string.IsNullOrWhiteSpace(key)
            ? "Ключ пуст: вставьте текст ключа или выберите файл ключа."
            : $"Ключ не принят: {NoVerificationKey}. Программа работает бесплатной редакцией.";
        if (!string.IsNullOrWhiteSpace(key))
            _logger.LogWarning("Введённый ключ лицензии не принят: {Reason}", NoVerificationKey);
        return new LicenseKeyResult { Accepted = false, Message = message, License = await GetInfoAsync(cancellationToken) };
    }

    /// <summary>
    /// Сверка с сервисом лицензий по коду компьютера: оплаченный ключ, а с <paramref name="includeTrial"/> —
    /// и пробный. Найденный ключ не принимается (подпись проверить нечем); ответ сервиса запоминается для окна.
    /// </summary>
    public async Task<LicenseKeyResult> CheckOnlineAsync(bool includeTrial, CancellationToken cancellationToken)
    {
        // Fetched first for the machine code sent to the service; this also saves newly derived
        // hardware facts.
        var info = await GetInfoAsync(cancellationToken);
        var now = _timeProvider.GetUtcNow();
        string message;
        string? confirmUrl = null;
        var trial = false;
        try
        {
            var answer = await _online.FindPaidKeyAsync(SiteProduct.Dralarex, info.MachineCode, AppVersion, cancellationToken);
            // A trial is requested only when includeTrial is set and the paid lookup returned no
            // key. trial is set before the request, so it stays true even if that request throws.
            if (string.IsNullOrWhiteSpace(answer.Key) && includeTrial)
            {
                trial = true;
                answer = await _online.RequestTrialAsync(SiteProduct.Dralarex, info.MachineCode, AppVersion, cancellationToken);
            }

            confirmUrl = answer.ConfirmUrl;
            // A returned key still yields a not-accepted message; the service's own message is
            // used only when there is no key.
            message = string.IsNullOrWhiteSpace(answer.Key)
                ? answer.Message ?? "Сервис лицензий не нашёл ключа для этого компьютера."
                : $"Сервис лицензий выдал ключ, но он не принят: {NoVerificationKey}.";
        }
        catch (LicenseOnlineException ex)
        {
            message = ex.Message;
        }

        _logger.LogInformation("Проверка лицензии на сайте: {Message}", message);
        await _stateLock.WaitAsync(cancellationToken);
        try
        {
            var state = ReadState();
            // The message is always stored. Trial attempt time and status change only after a
            // trial request. The request time changes only when that trial answer had a
            // confirmation address. A confirmation address from either answer replaces the stored
            // one, and an answer without one keeps the old address.
            state = state with
            {
                OnlineMessage = message,
                TrialAttemptAtUtc = trial ? now : state.TrialAttemptAtUtc,
                TrialRequestedAtUtc = trial && confirmUrl is not null ? now : state.TrialRequestedAtUtc,
                TrialStatus = trial ? message : state.TrialStatus,
                TrialConfirmUrl = confirmUrl ?? state.TrialConfirmUrl
            };
            WriteState(state);
        }
        finally
        {
            _stateLock.Release();
        }

        // Called after Release, because calling it while holding the semaphore would deadlock.
        return new LicenseKeyResult { Accepted = false, Message = message, License = await GetInfoAsync(cancellationToken) };
    }

    /// <summary>
    /// Everything here is fixed except the machine code and the stored online message and
    /// confirmation address, so every caller sees the free edition with backups disallowed.
    /// </summary>
    private static LicenseInfo Describe(LicenseStateFile state, string code, HardwareCodeKind kind) => new()
    {
        IsFreeEdition = true,
        CanBackup = false,
        State = LicenseState.Active,
        NeedsAttention = false,
        Headline = "Бесплатная редакция: задания «Файлы и папки», одно хранилище у задания, до трёх заданий, без теневой копии.",
        Advice = FullVersionAdvice,
        Modules = LicenseModules.None,
        MachineCode = code,
        MachineCodeKind = kind,
        OnlineMessage = state.OnlineMessage,
        TrialConfirmUrl = state.TrialConfirmUrl
    };

    /// <summary>
    /// Код компьютера по номерам оборудования. Запомненные номера остаются, пока хотя бы два из них
    /// совпадают с нынешними, — так замена одного диска не меняет код. Меньше двух номеров — код
    /// установки: случайный номер, который живёт до переустановки.
    /// </summary>
    private (string Code, HardwareCodeKind Kind, List<HardwareFact> Known) MachineCode(LicenseStateFile state)
    {
        var known = state.KnownHardware ?? [];
        var current = _hardware.Read().Facts.Facts.Where(f => !string.IsNullOrWhiteSpace(f.Value)).ToList();
        var matching = known.Count(k => current.Any(c => c.Name == k.Name && c.Value == k.Value));
        // Stored facts are kept only when there are at least two of them, at least two still match
        // a current fact by name and value, and none is the installation id. Example: with three
        // stored facts and one changed, two match and the code stays the same.
        if (!(known.Count >= 2 && matching >= 2 && known.All(k => k.Name != InstallationFact)))
        {
            // Two or more current facts become the new set. Otherwise an existing installation id
            // is reused, or a random one is made, and the code then lasts as long as the state
            // file.
            known = current.Count >= 2
                ? current
                : known.Where(k => k.Name == InstallationFact).Take(1).DefaultIfEmpty(new HardwareFact(InstallationFact, Guid.NewGuid().ToString("N"))).ToList();
        }

        var kind = known.Any(k => k.Name == InstallationFact) ? HardwareCodeKind.Installation : HardwareCodeKind.Hardware;
        // Facts are sorted by name in ordinal order and values are trimmed, so the order in which
        // the hardware reader lists facts does not change the code.
        var text = string.Join("\n", known.OrderBy(f => f.Name, StringComparer.Ordinal).Select(f => $"{f.Name}={f.Value!.Trim()}"));
        // The first 20 hex characters of the SHA-256 of that text, split into four groups of five:
        // XXXXX-XXXXX-XXXXX-XXXXX.
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..20];
        return (string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 5, 5))), kind, known);
    }

    private const string InstallationFact = "installation-id";

    /// <summary>
    /// A missing stored list counts as different, so the first call writes the facts.
    /// </summary>
    private static bool SameFacts(List<HardwareFact> a, List<HardwareFact>? b) => b is not null && a.SequenceEqual(b);

    private LicenseStateFile ReadState()
    {
        try
        {
            // A missing file or a JSON null gives an empty state.
            return File.Exists(_statePath) ? BackupJson.Deserialize<LicenseStateFile>(File.ReadAllText(_statePath)) ?? new() : new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // A read or parse failure starts from an empty state, which can change the machine
            // code because the stored facts are lost.
            _logger.LogWarning("Файл лицензии {Path} не прочитан, начат заново: {Message}", _statePath, ex.Message);
            return new();
        }
    }

    private void WriteState(LicenseStateFile state)
    {
        try
        {
            // The directory is created first because it may not exist yet. Writing to a .tmp file
            // and then moving it over the original leaves the old file whole if the write fails
            // midway.
            Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
            var temporary = _statePath + ".tmp";
            File.WriteAllText(temporary, BackupJson.Serialize(state));
            File.Move(temporary, _statePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Write failures are only logged. The caller's result is still returned, but the next
            // read sees the old file.
            _logger.LogWarning("Файл лицензии {Path} не записан: {Message}", _statePath, ex.Message);
        }
    }
}
