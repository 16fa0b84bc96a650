/*
 * Keeps a saved update state and drives one product update from the manifest check to the
 * installer launch. CheckAsync fetches and reads the manifest, then records whether a newer
 * version exists. StartInstall starts InstallAsync in the background; it fetches again, downloads
 * into a per-version folder, waits for the gate, checks the held file again and starts the
 * installer. Every state change goes through Change, which runs under _lock and writes the state
 * file, so public readers and the background task see one consistent record. RecordStartup, called
 * on start, matches phases left from the previous run against the version that is actually
 * running.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using BackupManager.Core.Updates;
using Microsoft.Extensions.Logging;

namespace BackupManager.Application.Updates;

/// <summary>
/// Обновление Программы: сама <b>спрашивает</b> манифест на сайте, сама <b>скачивает</b> установщик и
/// сама его <b>запускает</b>.
/// </summary>
/// <remarks>
/// <para>Установщик запускается только после разрешения <see cref="IUpdateGate"/>. После запуска служба
/// <b>только ждёт</b>: установщик сам её остановит и поднимет новой версией.</para>
///
/// <para>Перед запуском файл <b>повторно</b> сверяется с манифестом: то, что скачано, — не обязательно то, что запустится.</para>
///
/// <para>Весь ход и результат попыток попадает в журнал — без этого «обновить», которое не срабатывает,
/// диагностируется только вслепую.</para>
/// </remarks>
public sealed class UpdateService : IDisposable
{
    /// <summary>
    /// Command-line switches for the installer; InstallAsync adds a /LOG argument that points at
    /// InstallerLogName.
    /// </summary>
    public const string InstallerSwitches = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /FORCECLOSEAPPLICATIONS";
    /// <summary>
    /// File name of the installer log, placed in the same version folder as the downloaded
    /// installer.
    /// </summary>
    public const string InstallerLogName = "install.log";

    private readonly UpdateOptions _options;
    private readonly IUpdateSource _source;
    private readonly IInstallerLauncher _launcher;
    private readonly IUpdateGate _gate;
    private readonly IUpdateFolderGuard _folders;
    /// <summary>
    /// Optional callback that returns the number of connected program windows; when it is null, the
    /// launch does not wait for windows.
    /// </summary>
    private readonly Func<int>? _connectedWindows;
    private readonly UpdateTrust _trust;
    private readonly TimeProvider _time;
    private readonly ILogger<UpdateService> _logger;
    /// <summary>
    /// Cancelled by Dispose; its token is the only one passed to the background install, so host
    /// shutdown ends the install quietly.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>
    /// Guards _state and _install; every read and write of the state takes it.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Lets only one CheckAsync run at a time; InstallAsync fetches the manifest without taking it.
    /// </summary>
    private readonly SemaphoreSlim _checkLock = new(1, 1);
    /// <summary>
    /// In-memory copy of the state file; each change replaces the whole record.
    /// </summary>
    private UpdateState _state;
    /// <summary>
    /// Background install task; it is kept after it completes, so StartInstall checks IsCompleted
    /// rather than null.
    /// </summary>
    private Task? _install;

    public UpdateService(
        UpdateOptions options,
        IUpdateSource source,
        IInstallerLauncher launcher,
        IUpdateGate gate,
        IUpdateFolderGuard folders,
        UpdateTrust trust,
        TimeProvider time,
        ILogger<UpdateService> logger,
        Func<int>? connectedWindows = null)
    {
        _options = options;
        _source = source;
        _launcher = launcher;
        _gate = gate;
        _folders = folders;
        _connectedWindows = connectedWindows;
        _trust = trust;
        _time = time;
        _logger = logger;
        // The state is read from disk synchronously; a missing or unparsable file gives a fresh
        // state, and other I/O errors escape the constructor.
        _state = Load();
    }

    /// <summary>Параметры обновления: адрес манифеста, имя продукта, папки.</summary>
    public UpdateOptions Options => _options;

    /// <summary>Выполняющаяся сейчас установка — или <c>null</c>, если обновление не скачивается и не ставится.</summary>
    public Task? RunningInstall { get { lock (_lock) return _install; } }

    /// <summary>Текущее состояние обновления: что установлено, есть ли новее, идёт ли установка.</summary>
    public UpdateInfo Current { get { lock (_lock) return ToInfo(_state); } }

    /// <summary>Пора ли проверить манифест: последняя проверка была дольше интервала проверки назад, в будущем или не было вообще.</summary>
    public bool IsCheckDue { get { lock (_lock) return _time.GetUtcNow() - _state.LastCheckedUtc is not { } timeSince || timeSince >= UpdateOptions.CheckInterval || timeSince < TimeSpan.Zero; } }

    /// <summary>Проверяет манифест и запоминает, есть ли версия новее установленной.</summary>
    /// <returns>Состояние обновления сразу после проверки.</returns>
    public async Task<UpdateInfo> CheckAsync(CancellationToken cancellationToken)
    {
        // Waits before the try, so a cancelled wait, which never acquired the semaphore, does not
        // release it in finally.
        await _checkLock.WaitAsync(cancellationToken);
        try
        {
            UpdateOffer offer;
            // A manifest failure reported as UpdateException records only the time and the error
            // text; the phase and versions stay as they were.
            try { offer = await FetchOfferAsync(cancellationToken); }
            catch (UpdateException ex)
            {
                _logger.LogWarning("Проверка обновления {Product} не удалась: {Reason}", _options.ProductName, ex.Message);
                Change(state => state with { LastCheckedUtc = _time.GetUtcNow(), LastCheckError = ex.Message });
                return Current;
            }

            // In information-only mode the latest version is stored, but AvailableVersion and
            // Phase are left untouched, so nothing is offered for installation.
            if (_options.InformationOnly)
            {
                // Здесь только сведения: версия сообщается, но к установке не предлагается.
                _logger.LogDebug("Последняя версия {Product} на сайте DralaRex: {Version}", _options.ProductName, offer.VersionText);
                Change(state => state with { LastCheckedUtc = _time.GetUtcNow(), LastCheckError = null, LatestVersion = offer.VersionText });
                return Current;
            }

            // Compared with the running build's version, not with the stored state.
            var newer = UpdateVersions.IsNewer(offer.Version, _options.CurrentVersion);
            if (newer)
                _logger.LogInformation("Доступна новая версия {Product}: {Version} от {Date:dd.MM.yyyy} (установлена {Current}, манифест подписан ключом {Key})",
                    _options.ProductName, offer.VersionText, offer.ReleaseDate, UpdateVersions.Format(_options.CurrentVersion), offer.SignedBy);

            // keep is true when an install is in progress, or when the state is Failed for this
            // same newer version. For example, Failed with InstallingVersion "2.1" and an offer of
            // "2.1" keeps Failed and its message, while an offer of "2.2" resets to Available and
            // clears the message. When the offer is not newer, the phase becomes Idle unless an
            // install is in progress.
            Change(state =>
            {
                // Идущая установка и неудача установки той же версии остаются как есть.
                var keep = IsInProgress(state.Phase) || state.Phase == UpdatePhase.Failed && newer && state.InstallingVersion == offer.VersionText;
                return state with
                {
                    LastCheckedUtc = _time.GetUtcNow(), LastCheckError = null, LatestVersion = offer.VersionText,
                    // Показывается, только если доступна версия новее установленной.
                    AvailableVersion = newer ? offer.VersionText : null,
                    AvailableReleaseDate = newer ? offer.ReleaseDate : null,
                    Phase = keep ? state.Phase : newer ? UpdatePhase.Available : UpdatePhase.Idle,
                    Message = !keep && newer ? null : state.Message
                };
            });
            return Current;
        }
        finally
        {
            _checkLock.Release();
        }
    }

    /// <summary>Запускает в фоне обновление: проверку манифеста, скачивание, сверку и запуск установщика. Если оно уже идёт — второй раз не запускает.</summary>
    /// <returns>Те же сведения, что и <see cref="Current"/>.</returns>
    /// <exception cref="UpdateException">Установщик здесь не запускается (<see cref="IInstallerLauncher.UnsupportedReason"/>) или здесь только сведения о последней версии.</exception>
    public UpdateInfo StartInstall()
    {
        // Both refusals are thrown before the lock is taken, so the state does not change.
        var unsupported = _launcher.UnsupportedReason;
        if (unsupported is not null)
            throw new UpdateException($"Обновление {_options.ProductName} здесь не ставится: {unsupported}", null);
        if (_options.InformationOnly)
            throw new UpdateException($"{_options.ProductName}: здесь только сведения о последней версии, установки нет.", null);

        lock (_lock)
        {
            // Both conditions are needed: a state loaded from disk may still say Downloading or
            // Installing while no task exists in this process, and in that case a new install
            // starts.
            if (IsInProgress(_state.Phase) && _install is { IsCompleted: false })
                return ToInfo(_state); // обновление уже идёт — второй раз сервер не дёргают
            // Saved before the task starts, so readers see Downloading at once, and a restart
            // during the download is caught by RecordStartup.
            _state = _state with { Phase = UpdatePhase.Downloading, Message = "Проверяется манифест и скачивается установщик…" };
            Save(_state);
            // Runs the whole install on the thread pool; StartInstall returns without awaiting it,
            // and InstallAsync turns its own errors into a Failed state.
            _install = Task.Run(() => InstallAsync(_stopping.Token));
            return ToInfo(_state);
        }
    }

    /// <summary>Сверяет установленную версию с той, под которой Программа запускалась в прошлый раз: возвращает <b>true</b>, если версия поменялась — обновление состоялось.</summary>
    /// <remarks>И сводит концы с концами: если Программа запустилась <b>прежней</b> версией во время установки, установка
    /// помечается неудавшейся — иначе UI держал бы «Идёт установка» вечно.</remarks>
    public bool RecordStartup()
    {
        // Stored and compared as formatted text, both against LastRunVersion and against
        // InstallingVersion.
        var current = UpdateVersions.Format(_options.CurrentVersion);
        var justUpdated = false;
        // justUpdated is set inside the lambda, which runs synchronously under _lock before Change
        // returns.
        Change(state =>
        {
            var next = state with { LastRunVersion = current };
            // A first start has no LastRunVersion and is not reported as an update. For example,
            // previous "1.4.0" and current "1.5.0" returns true and clears the message.
            if (state.LastRunVersion is { } previous && previous != current)
            {
                _logger.LogInformation("{Product}: обновлено с {From} до {To}", _options.ProductName, previous, current);
                justUpdated = true;
                next = next with { Message = null };
            }
            // Запустилась именно устанавливавшаяся версия — обновление состоялось.
            if (state.Phase == UpdatePhase.Installing)
            {
                // The installing version text must equal the running version text exactly;
                // otherwise the install is treated as unfinished.
                if (state.InstallingVersion == current)
                {
                    next = next with { Phase = UpdatePhase.Idle };
                }
                else
                {
                    var message = $"Установка версии {state.InstallingVersion} не завершилась: работает прежняя версия {current}. " +
                                  $"Журнал установщика: {state.InstallerLogPath}";
                    _logger.LogWarning("{Product}: {Failure}", _options.ProductName, message);
                    next = next with { Phase = UpdatePhase.Failed, Message = message };
                }
            }
            else if (state.Phase is UpdatePhase.Scheduled or UpdatePhase.Downloading)
                next = next with { Phase = UpdatePhase.Failed, Message = "Обновление прервано перезапуском службы — нажмите «Обновить» ещё раз." };
            // Версия, которая не новее работающей, больше не предлагается.
            var available = UpdateVersions.Parse(next.AvailableVersion);
            // For example, AvailableVersion "1.5.0" after starting as 1.5.0 is cleared, and an
            // Available or Failed phase drops to Idle; other phases stay.
            if (available is not null && !UpdateVersions.IsNewer(available, _options.CurrentVersion))
                next = next with
                {
                    AvailableVersion = null, AvailableReleaseDate = null,
                    Phase = next.Phase is UpdatePhase.Available or UpdatePhase.Failed ? UpdatePhase.Idle : next.Phase
                };

            return next;
        });
        return justUpdated;
    }

    /// <summary>
    /// Only cancels the token; the running install sees it at its awaits.
    /// </summary>
    public void Dispose() => _stopping.Cancel();

    /// <summary>Сама установка: проверить манифест ещё раз, скачать, дождаться разрешения, сверить ещё раз и запустить установщик.</summary>
    private async Task InstallAsync(CancellationToken cancellationToken)
    {
        // Null until the manifest is read, so the generic failure message falls back to wording
        // without a version.
        string? version = null;
        // Held from a successful EnterAsync until finally, covering the final check, the launch
        // and the wait for the installer to exit.
        IDisposable? gate = null;
        try
        {
            // The manifest is read again instead of reusing what CheckAsync stored, so the install
            // uses the version currently published on the site.
            var offer = await FetchOfferAsync(cancellationToken);
            version = offer.VersionText;
            // If the site version is not newer, the state returns to Idle and nothing is
            // downloaded.
            if (!UpdateVersions.IsNewer(offer.Version, _options.CurrentVersion))
            {
                _logger.LogInformation("Обновление {Product} не нужно: на сайте версия {Version}, установлена {Current}",
                    _options.ProductName, offer.VersionText, UpdateVersions.Format(_options.CurrentVersion));
                Change(state => state with { Phase = UpdatePhase.Idle, AvailableVersion = null, AvailableReleaseDate = null,
                    LatestVersion = offer.VersionText, Message = $"Установлена последняя версия {UpdateVersions.Format(_options.CurrentVersion)}." });
                return;
            }
            // InstallingVersion is recorded here, and RecordStartup later compares it with the
            // running version. The size is shown in whole MB by integer division: 52,428,800 bytes
            // gives 50, and anything under 1,048,576 gives 0.
            Change(state => state with
            {
                Phase = UpdatePhase.Downloading, InstallingVersion = offer.VersionText,
                AvailableVersion = offer.VersionText, AvailableReleaseDate = offer.ReleaseDate,
                Message = $"Скачивается версия {offer.VersionText} ({offer.SizeBytes / 1048576} МБ)…"
            });

            var installer = await DownloadAsync(offer, cancellationToken);
            // Runs only after a successful download and before waiting for the gate; deletion
            // failures are logged, not thrown.
            RemoveOldDownloads(offer.Version);

            // The callback switches the state to Scheduled with the gate's waiting text each time
            // it is invoked; a cancellation during the wait ends the install quietly.
            gate = await _gate.EnterAsync(waiting => Change(state => state with { Phase = UpdatePhase.Scheduled, Message = waiting }), cancellationToken);

            var log = Path.Combine(Path.GetDirectoryName(installer)!, InstallerLogName);
            IInstallerProcess process;
            // Файл держится открытым до запуска: подменить его между сверкой и запуском нельзя.
            await using (var hold = new FileStream(installer, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.Asynchronous))
            {
                // The guard gets the open handle, so its checks apply to the same file that is
                // hashed and launched.
                _folders.VerifyBeforeLaunch(DownloadRoot, installer, hold.SafeFileHandle);
                // This calls the static file check below, not the public CheckAsync; the stream
                // stays open with FileShare.Read, so no other writer can change the file before
                // launch.
                var mismatch = await CheckAsync(hold, offer, cancellationToken);
                if (mismatch is not null)
                    throw new UpdateException($"Установщик {installer} изменился после скачивания: {mismatch}. Не запущен.", null);

                // Installing is saved before the launch because the installer is expected to stop
                // this service; on the next start RecordStartup decides success or failure from
                // this state.
                Change(state => state with
                {
                    Phase = UpdatePhase.Installing, InstallerLogPath = log, InstallStartedUtc = _time.GetUtcNow(),
                    Message = $"Устанавливается версия {offer.VersionText}: служба перезапустится сама."
                });
                // Runs while the file is still held, so the wait for windows comes before the
                // launch.
                await WaitForWindowsToCloseAsync(cancellationToken);
                // Started inside the using block, so the handle is released only after the process
                // exists.
                process = _launcher.Start(installer, $"{InstallerSwitches} /LOG=\"{log}\"");
            }

            // Every outcome from here on is a failure: success means the installer stops the
            // service before the wait returns.
            using (process)
            {
                _logger.LogWarning("Запущен установщик {Product} {Version} (процесс {Pid}): {Installer}, журнал установки {Log}. Служба сейчас остановится и поднимется новой версией",
                    _options.ProductName, offer.VersionText, process.Id, installer, log);

                int exitCode;
                // The wait is bounded by InstallerExitTimeout, measured on _time, and by host
                // shutdown; the catch filter tells a timeout apart from shutdown, which goes to
                // the outer handler.
                using (var timeout = new CancellationTokenSource(_options.InstallerExitTimeout, _time))
                using (var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token))
                {
                    try { exitCode = await process.WaitForExitAsync(limit.Token); }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                    {
                        throw new UpdateException($"Установщик версии {offer.VersionText} не завершился за {_options.InstallerExitTimeout.TotalMinutes:0} мин " +
                                                  $"(процесс {process.Id}), а служба всё ещё работает прежней версией: установка, похоже, зависла. " +
                                                  $"Копии снова разрешены. Журнал установщика: {log}", null);
                    }
                }

                // A non-zero code is described through DescribeExitCode; a zero code falls to the
                // throw below because the service is still running.
                if (exitCode != 0)
                    throw new UpdateException($"Установщик версии {offer.VersionText} завершился с кодом {exitCode} ({DescribeExitCode(exitCode)}): " +
                                              $"обновление не установлено. Журнал установщика: {log}", null);
                // Установщик должен был остановить службу; раз она ещё работает — установка не состоялась.
                throw new UpdateException($"Установщик версии {offer.VersionText} завершился, но {_options.ProductName} не был остановлен и работает " +
                                          $"прежней версией {UpdateVersions.Format(_options.CurrentVersion)}: перезапустите службу. Журнал установщика: {log}", null);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The state is left as it was (Downloading, Scheduled or Installing), and
            // RecordStartup settles it on the next start.
            return; // остановка хоста — не авария обновления
        }
        catch (Exception ex)
        {
            // UpdateException messages are already meant for people; other exceptions get the
            // product, the version and the exception type added, for example "…: IOException: …".
            var message = ex is UpdateException ? ex.Message : $"Обновление {_options.ProductName} до {version ?? "новой версии"} не удалось: {ex.GetType().Name}: {ex.Message}";
            _logger.LogError(ex, "Обновление {Product} не удалось: {Reason}", _options.ProductName, message);
            Change(state => state with { Phase = UpdatePhase.Failed, Message = message });
        }
        finally
        {
            // Releases the gate on every path, including failure and shutdown; it is null when the
            // gate was never entered.
            gate?.Dispose();
        }
    }

    /// <summary>
    /// Parent of the full download directory; for example, a download directory of C:\Data\Updates
    /// gives C:\Data. It is passed to the folder guard as the root.
    /// </summary>
    private string DownloadRoot => Path.GetDirectoryName(Path.GetFullPath(_options.DownloadDirectory))!;

    /// <summary>Ждёт, пока подключённые окна Программы закроются, но не дольше заданного времени.</summary>
    private async Task WaitForWindowsToCloseAsync(CancellationToken cancellationToken)
    {
        if (_connectedWindows is null)
            return;
        // The deadline is computed once from _time. For example, with a 30 s timeout and windows
        // that never close, about 30 one-second polls run before the launch proceeds.
        var until = _time.GetUtcNow() + _options.WindowsCloseTimeout;
        while (true)
        {
            var open = _connectedWindows();
            // A count of zero or less ends the wait at once.
            if (open <= 0)
                return;
            if (_time.GetUtcNow() >= until)
            {
                _logger.LogWarning("Окна программы не закрылись за {Seconds:0} с (подключено: {Open}) — установщик закроет их сам", _options.WindowsCloseTimeout.TotalSeconds, open);
                return;
            }
            // The delay uses _time, so a test TimeProvider can drive the loop; cancellation throws
            // out to InstallAsync.
            await Task.Delay(TimeSpan.FromSeconds(1), _time, cancellationToken);
        }
    }

    /// <summary>Получает манифест и читает из него подписанное предложение обновления.</summary>
    private async Task<UpdateOffer> FetchOfferAsync(CancellationToken cancellationToken)
    {
        var address = _options.ManifestUrl;
        var text = await _source.GetManifestAsync(address, cancellationToken);
        // Parsing and trust checks are left to UpdateManifestReader; this method adds only the
        // fetch, the address text and the current time.
        return UpdateManifestReader.Read(text, _options.Product, _trust, address.ToString(), _time.GetUtcNow());
    }

    /// <summary>Скачивает установщик в отдельную папку версии; уже скачанный — и сошедшийся с манифестом — повторно не качает.</summary>
    /// <remarks>Папку готовит <see cref="IUpdateFolderGuard"/>.</remarks>
    private async Task<string> DownloadAsync(UpdateOffer offer, CancellationToken cancellationToken)
    {
        // One folder per version text, for example DownloadDirectory\2.1.0, with the offer's file
        // name inside.
        var folder = Path.Combine(_options.DownloadDirectory, offer.VersionText);
        var target = Path.Combine(folder, offer.FileName);
        // Runs before any file in the folder is touched.
        _folders.PrepareFolder(DownloadRoot, folder);

        // An existing file is reused only if its size and SHA-256 match the offer; otherwise the
        // fresh download replaces it.
        if (File.Exists(target))
        {
            await using var existing = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.Asynchronous);
            if (await CheckAsync(existing, offer, cancellationToken) is null)
            {
                _logger.LogInformation("Установщик {Installer} уже скачан и сходится с манифестом", target);
                return target;
            }
            // старый файл не сошёлся — скачиваем заново
        }

        // Скачивается во временный файл, а под настоящим именем появляется только после проверки: прерванная
        // загрузка не должна оставить в папке обновлений вроде бы готовый, но на самом деле обрезанный установщик.
        var partial = target + ".partial";
        // FileShare.None keeps the partial file exclusive while it is downloaded and checked;
        // ReadWrite lets the same stream be hashed after writing.
        await using (var output = new FileStream(partial, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 81920, FileOptions.Asynchronous))
        {
            // The total is set before the counter is reset to 0, and a non-negative counter is
            // what turns on progress in ToInfo.
            Interlocked.Exchange(ref _downloadTotalBytes, offer.SizeBytes);
            Interlocked.Exchange(ref _downloadedBytes, 0);
            // Setting -1 in finally hides progress again whether the download completes or throws,
            // so the hash check that follows shows no byte count.
            try { await _source.DownloadAsync(offer.InstallerUrl, new CountingStream(output, this), offer.SizeBytes, cancellationToken); }
            finally { Interlocked.Exchange(ref _downloadedBytes, -1); }
            // Flushed before hashing so that Length covers everything written.
            await output.FlushAsync(cancellationToken);
            output.Position = 0;
            var mismatch = await CheckAsync(output, offer, cancellationToken);
            if (mismatch is not null)
            {
                // The stream is closed before deletion because it holds the file exclusively.
                output.Close();
                File.Delete(partial);
                throw new UpdateException($"Установщик {offer.InstallerUrl} не сходится с подписанным манифестом: {mismatch}. Файл удалён, обновление не ставится.", null);
            }
        }
        // Renamed only after the check passed and the stream was closed; overwrite replaces a
        // mismatching older file of the same name.
        File.Move(partial, target, overwrite: true);
        _logger.LogInformation("Установщик {Product} {Version} скачан и сверен: {Installer}, {Size} байт, SHA-256 {Sha256}",
            _options.ProductName, offer.VersionText, target, offer.SizeBytes, offer.Sha256);
        return target;
    }

    /// <summary>Сверяет файл с манифестом: и размер, и SHA-256.</summary>
    /// <returns><c>null</c> — сходится; иначе — чем именно расходится.</returns>
    private static async Task<string?> CheckAsync(Stream file, UpdateOffer offer, CancellationToken cancellationToken)
    {
        // Checking the size first avoids hashing a file of the wrong length.
        if (file.Length != offer.SizeBytes)
            return $"размер {file.Length} байт, а в манифесте {offer.SizeBytes}";
        file.Position = 0;
        // The hash is lowercase hex compared by exact equality, so offer.Sha256 matches only in
        // the same lowercase form.
        var actual = Convert.ToHexString(await SHA256.HashDataAsync(file, cancellationToken)).ToLowerInvariant();
        return actual == offer.Sha256 ? null : $"SHA-256 {actual}, а в манифесте {offer.Sha256}";
    }

    /// <summary>Убирает папки других версий, кроме скачанной и ближайшей более старой.</summary>
    private void RemoveOldDownloads(Version keep)
    {
        // Folder names that do not parse as versions are ignored and never deleted; versions are
        // compared through Normalize, so the kept version is excluded by value, not by spelling.
        var folders = Directory.GetDirectories(_options.DownloadDirectory)
            .Select(path => (path, version: UpdateVersions.Parse(Path.GetFileName(path))))
            .Where(f => f.version is not null && UpdateVersions.Normalize(f.version) != UpdateVersions.Normalize(keep))
            .OrderByDescending(f => UpdateVersions.Normalize(f.version!))
            .ToList();
        // Ближайшая более старая версия остаётся.
        var previous = folders.FirstOrDefault(f => UpdateVersions.Normalize(f.version!) < UpdateVersions.Normalize(keep));
        // For example, with folders 1.0, 1.1, 1.2 and 1.4 and keep 1.3, previous is 1.2, and 1.4,
        // 1.1 and 1.0 are deleted. With no older folder, previous is the default tuple with a null
        // path, so every listed folder is deleted.
        foreach (var folder in folders.Where(f => f.path != previous.path))
        {
            try
            {
                // Locked or protected folders are logged and left in place; other exceptions
                // propagate to InstallAsync.
                Directory.Delete(folder.path, recursive: true);
                _logger.LogInformation("Удалён старый установщик обновления: {Folder}", folder.path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Старый установщик обновления {Folder} удалить не удалось", folder.path);
            }
        }
    }
    /// <summary>
    /// Turns the installer's exit code into readable text for the failure message; codes not
    /// listed, negative ones included, give the generic text.
    /// </summary>
    private static string DescribeExitCode(int code) => code switch
    {
        1 => "установщик не запустился или отказался ставиться на эту Windows",
        2 or 5 => "установка отменена",
        3 => "сбой при подготовке",
        4 => "сбой во время установки",
        6 => "установщик прерван",
        7 => "подготовка к установке не прошла: файлы заняты или нужна перезагрузка",
        8 => "нужна перезагрузка Windows",
        _ => "неизвестный код",
    };

    /// <summary>
    /// _downloadedBytes is -1 when no download is running; both fields use Interlocked because
    /// CountingStream updates them from the download while ToInfo reads them.
    /// </summary>
    private long _downloadedBytes = -1, _downloadTotalBytes;

    /// <summary>Идёт ли обновление: скачивание, ожидание разрешения или установка.</summary>
    private static bool IsInProgress(UpdatePhase phase) =>
        phase is UpdatePhase.Scheduled or UpdatePhase.Downloading or UpdatePhase.Installing;

    /// <summary>Сообщение, которое можно показать человеку: «Обновлено с …» не показывается.</summary>
    private static string? VisibleMessage(UpdateState state) =>
        state.Message?.StartsWith("Обновлено с ", StringComparison.Ordinal) == true ? null : state.Message;

    /// <summary>
    /// Builds the public view; while an install runs without an AvailableVersion, InstallingVersion
    /// is shown instead. Byte counts are reported only in the Downloading phase and only while the
    /// counter is non-negative.
    /// </summary>
    private UpdateInfo ToInfo(UpdateState state) => new()
    {
        CurrentVersion = UpdateVersions.Format(_options.CurrentVersion),
        AvailableVersion = state.AvailableVersion ?? (IsInProgress(state.Phase) ? state.InstallingVersion : null),
        AvailableReleaseDate = state.AvailableReleaseDate,
        LatestVersion = state.LatestVersion,
        Phase = state.Phase,
        Message = VisibleMessage(state),
        LastCheckedUtc = state.LastCheckedUtc,
        LastCheckError = state.LastCheckError,
        CanInstall = _launcher.UnsupportedReason is null,
        CannotInstallReason = _launcher.UnsupportedReason,
        InstallerLogPath = state.InstallerLogPath,
        DownloadedBytes = state.Phase == UpdatePhase.Downloading && Interlocked.Read(ref _downloadedBytes) is >= 0 and var n ? n : null,
        TotalBytes = state.Phase == UpdatePhase.Downloading && Interlocked.Read(ref _downloadedBytes) >= 0 ? Interlocked.Read(ref _downloadTotalBytes) : null
    };

    /// <summary>
    /// The change function runs while the lock is held; if Save throws, the new state is already in
    /// memory but not on disk.
    /// </summary>
    private void Change(Func<UpdateState, UpdateState> change)
    {
        lock (_lock)
        {
            _state = change(_state);
            Save(_state);
        }
    }

    private UpdateState Load()
    {
        // A missing file, a JSON null or a corrupt file all give a default state; read errors
        // other than JsonException propagate.
        if (!File.Exists(_options.StateFile))
            return new UpdateState();
        try { return JsonSerializer.Deserialize<UpdateState>(File.ReadAllText(_options.StateFile), Json) ?? new UpdateState(); }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Файл состояния обновления {File} испорчен — начинаю с чистого", _options.StateFile);
            return new UpdateState();
        }
    }

    private void Save(UpdateState state)
    {
        var folder = Path.GetDirectoryName(_options.StateFile)!;
        Directory.CreateDirectory(folder);
        // Written to a side file and then moved over the state file, so an interrupted write
        // leaves the previous file in place.
        var draft = _options.StateFile + ".tmp";
        File.WriteAllText(draft, JsonSerializer.Serialize(state, Json));
        File.Move(draft, _options.StateFile, overwrite: true);
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; enums are stored by name, so
    /// renaming an UpdatePhase member stops old state files from loading that value.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>Поток записи, который считает записанные байты для показа хода скачивания.</summary>
    private sealed class CountingStream : Stream
    {
        private readonly Stream _inner;
        private readonly UpdateService _owner;

        public CountingStream(Stream inner, UpdateService owner)
        {
            _inner = inner;
            _owner = owner;
        }

        /// <summary>
        /// Write-only and not seekable: whoever downloads into it may only write and flush.
        /// </summary>
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _inner.Write(buffer, offset, count);
            // Counted only after the inner write returns, so a write that throws adds nothing.
            Interlocked.Add(ref _owner._downloadedBytes, count);
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            await _inner.WriteAsync(buffer, cancellationToken);
            Interlocked.Add(ref _owner._downloadedBytes, buffer.Length);
        }

        /// <summary>
        /// Routes the array overload through the memory overload, so each byte is counted once.
        /// </summary>
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override void Flush() => _inner.Flush();

        public override Task FlushAsync(CancellationToken cancellationToken) => _inner.FlushAsync(cancellationToken);

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();
    }

    /// <summary>Сохраняемое состояние обновления.</summary>
    private sealed record UpdateState
    {
        /// <summary>
        /// Version text the program last started with; RecordStartup compares it to detect an
        /// update.
        /// </summary>
        public string? LastRunVersion { get; init; }
        public DateTimeOffset? LastCheckedUtc { get; init; }
        public string? LastCheckError { get; init; }
        public string? LatestVersion { get; init; }
        public string? AvailableVersion { get; init; }
        public DateOnly? AvailableReleaseDate { get; init; }
        /// <summary>
        /// A fresh state has the enum's default value.
        /// </summary>
        public UpdatePhase Phase { get; init; }
        public string? Message { get; init; }
        /// <summary>
        /// Version being downloaded or installed; set by InstallAsync and compared as text in
        /// RecordStartup.
        /// </summary>
        public string? InstallingVersion { get; init; }
        public string? InstallerLogPath { get; init; }
        public DateTimeOffset? InstallStartedUtc { get; init; }
    }
}
