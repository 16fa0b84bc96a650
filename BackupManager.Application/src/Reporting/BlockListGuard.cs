using BackupManager.Application.Serialization;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Model;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BackupManager.Core.Security;
using BackupManager.Core.Storage;
using System.Text;
using Microsoft.Extensions.Logging;

namespace BackupManager.Application.Reporting;

/// <summary>
/// Проверяет список отключённых клиентов и машин перед началом резервной копии.
///
/// Список читается с хранилища отчётов вместе с сертификатом центра и принимается,
/// только если сертификат совпадает с запомненным отпечатком центра (первый принятый
/// центр запоминается в настройках) и подпись списка верна. Записи о машинах
/// принимаются только при верной отдельной подписи машин; если её нет, машины из
/// списка отбрасываются, а если раньше она была — список не принимается.
/// Список с версией ниже уже принятой не принимается: это попытка отката запрета.
///
/// Последний принятый список хранится на диске, и когда хранилище недоступно или
/// файла на нём нет, действует он.
/// </summary>
public sealed class BlockListGuard
{
    /// <summary>Где запомнить последний принятый список, чтобы без сети проверить по нему.</summary>
    private const string StateFileName = "block-state.json";

    private readonly IStorageProviderFactory _storageFactory;
    private readonly ISettingsRepository _settings;
    private readonly MachineIdentityService _machine;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<BlockListGuard> _logger;
    private readonly string _statePath;

    public BlockListGuard(
        IStorageProviderFactory storageFactory,
        ISettingsRepository settings,
        IAppPaths paths,
        MachineIdentityService machine,
        TimeProvider timeProvider,
        ILogger<BlockListGuard> logger)
    {
        _storageFactory = storageFactory;
        _settings = settings;
        _machine = machine;
        _timeProvider = timeProvider;
        _logger = logger;
        _statePath = Path.Combine(paths.StateDirectory, StateFileName);
    }

    /// <summary>
    /// Возвращает запись о закрытии клиента или этой машины либо null, если запрета нет.
    /// Если свежий список не получен, действует последний принятый.
    /// </summary>
    public async Task<BlockedClient?> FindBlockAsync(
        BackupJob job, AppSettings settings, CancellationToken cancellationToken)
    {
        var state = ReadState();

        // With reporting disabled, no fetch happens, but the cached list still applies.
        if (settings.Reporting.Enabled)
        {
            var fresh = await TryFetchAsync(job, settings, state, cancellationToken).ConfigureAwait(false);
            if (fresh is not null)
            {
                state = fresh;
                // The disk copy is replaced only by a list that passed every check.
                WriteState(fresh);
            }
        }

        // With nothing cached and nothing fetched, the backup is not blocked.
        if (state is null)
        {
            return null;
        }

        // Сначала ищется запрет по имени клиента, затем — по этой машине.
        var asClient = state.List.Find(job.ClientName);
        if (asClient is not null)
        {
            return asClient;
        }

        // If there are no machine entries, the key tag is never read.
        if (state.List.Machines.Count == 0)
        {
            return null;
        }

        var machineName = _machine.MachineName;
        var keyTag = await _machine.GetKeyTagAsync(cancellationToken).ConfigureAwait(false);
        var blocked = state.List.FindMachine(machineName, keyTag);
        if (blocked is null)
        {
            return null;
        }

        return new BlockedClient
        {
            ClientName = string.IsNullOrWhiteSpace(blocked.ClientName) ? machineName : blocked.ClientName,
            Reason = blocked.Reason,
            BlockedAtUtc = blocked.BlockedAtUtc,
        };
    }

    /// <summary>
    /// Возвращает последний принятый список, сохранённый на диске.
    /// </summary>
    public BlockListState? GetKnownState() => ReadState();

    private async Task<BlockListState?> TryFetchAsync(
        BackupJob job, AppSettings settings, BlockListState? known, CancellationToken cancellationToken)
    {
        var routes = ReportingStorage.RoutesForJob(settings.Reporting, job);
        if (routes.Count == 0)
        {
            _logger.LogWarning(
                "Выбрано отдельное хранилище отчётов, но оно не заполнено: список отключённых клиентов не прочитан, действует последний принятый");
            return null;
        }

        BlockListState? fetchedState = null;
        // Routes are tried in order, and the first accepted list wins. A route that fails or is
        // rejected falls through to the next one.
        foreach (var target in routes)
        {
            var fetched = await TryFetchFromAsync(target, settings, known, cancellationToken).ConfigureAwait(false);
            if (fetched is not null)
            {
                fetchedState = fetched;
                break;
            }
        }

        return fetchedState;
    }

    private async Task<BlockListState?> TryFetchFromAsync(
        StorageTarget target, AppSettings settings, BlockListState? known, CancellationToken cancellationToken)
    {
        try
        {
            await using var provider = await _storageFactory
                .CreateAsync(target, cancellationToken)
                .ConfigureAwait(false);

            var folder = ReportingStorage.ReportsFolder(target);
            var listPath = RemotePath.Combine(folder, "blocked.json");

            var text = await TryDownloadTextAsync(provider, listPath, cancellationToken).ConfigureAwait(false);
            if (text is null)
            {
                // Пропавший с хранилища файл запрет не снимает: действует последний принятый список.
                if (known is not null && (known.List.Clients.Count > 0 || known.List.Machines.Count > 0))
                {
                    _logger.LogWarning(
                        "Список отключённых клиентов пропал с хранилища {Host}: действует последний принятый (версия {Serial})",
                        target.Host, known.List.Serial);
                }
                return null;
            }

            var list = BackupJson.Deserialize<ClientBlockList>(text);
            if (list is null)
            {
                _logger.LogWarning("Список отключённых клиентов «{Path}» не разобран", listPath);
                return null;
            }

            // The certificate is read only after the list parses, so a missing certificate always
            // rejects the list.
            var authority = await TryReadAuthorityAsync(provider, folder, cancellationToken).ConfigureAwait(false);
            if (authority is null)
            {
                _logger.LogWarning(
                    "Рядом со списком нет сертификата центра отчётов «{Name}»: список не принят",
                    "hub-ca.crt");
                return null;
            }

            using (authority)
            {
                if (!BlockListSignature.Verify(list, authority))
                {
                    _logger.LogError(
                        "Подпись списка отключённых клиентов неверна: файл на {Host} подменён или повреждён. Действует последний принятый список",
                        target.Host);
                    return null;
                }

                // A signed machine section must verify. If it is unsigned while the cached list
                // was signed, the whole list is rejected. If neither is signed, the machine
                // entries are dropped so they can never block.
                if (!string.IsNullOrWhiteSpace(list.MachineSignature))
                {
                    if (!BlockListSignature.VerifyMachines(list, authority))
                    {
                        _logger.LogError(
                            "Подпись машин в списке отключённых клиентов неверна: файл на {Host} подменён. Действует последний принятый список",
                            target.Host);
                        return null;
                    }
                }
                else if (!string.IsNullOrWhiteSpace(known?.List.MachineSignature))
                {
                    _logger.LogError(
                        "В списке отключённых клиентов на {Host} нет подписи машин, хотя центр её ставит: машины из списка вырезаны. Действует последний принятый список",
                        target.Host);
                    return null;
                }
                else
                {
                    list = list with { Machines = [] };
                }

                // Сертификат рядом со списком сверяется с запомненным отпечатком центра:
                // иначе любой, кто может писать на хранилище, положил бы свой сертификат и свой список.
                // It runs after the signatures, so only a certificate whose list verified is pinned.
                if (!await IsExpectedAuthorityAsync(authority, settings, cancellationToken).ConfigureAwait(false))
                {
                    return null;
                }
            }

            // Список старше принятого: с тем же содержимым он пропускается молча,
            // с другим — это попытка отката запрета.
            if (known is not null && list.Serial < known.List.Serial && SameContent(list, known.List))
            {
                return null;
            }

            // A list with an equal serial is accepted, whatever its content.
            if (known is not null && list.Serial < known.List.Serial)
            {
                _logger.LogError(
                    "На хранилище {Host} лежит устаревший список отключённых клиентов (версия {Old} против известной {Known}): попытка отката запрета, список не принят",
                    target.Host, list.Serial, known.List.Serial);
                return null;
            }

            // The acceptance time comes from the local clock, not from the list.
            return new BlockListState
            {
                List = list,
                AcceptedAtUtc = _timeProvider.GetUtcNow(),
                StorageHost = target.Host,
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Не удалось прочитать список отключённых клиентов с {Host}", target.Host);
            return null;
        }
    }

    private static bool SameContent(ClientBlockList list, ClientBlockList other)
        => Canonical(list) == Canonical(other);

    /// <summary>
    /// The comparison ignores order: each entry is serialised and sorted ordinally. The "--" line
    /// keeps the client and machine sets apart. Serial and signatures are not part of it.
    /// </summary>
    private static string Canonical(ClientBlockList list)
        => string.Join(
               "\n",
               list.Clients.Select(BackupJson.Serialize).Order(StringComparer.Ordinal))
           + "\n--\n"
           + string.Join("\n", list.Machines.Select(BackupJson.Serialize).Order(StringComparer.Ordinal));

    private async Task<bool> IsExpectedAuthorityAsync(
        X509Certificate2 certificate, AppSettings settings, CancellationToken cancellationToken)
    {
        // Якорь — отпечаток сертификата центра. Если он ещё не задан, запоминается
        // центр, принёсший первый список, и дальше принимаются только его списки.
        var actual = certificate.Thumbprint;
        var expected = settings.Reporting.HubCertificateThumbprint;

        // The first hub certificate whose list verified is pinned by saving its thumbprint into the
        // settings, and every later list must come with that certificate.
        if (string.IsNullOrWhiteSpace(expected))
        {
            await _settings
                .SaveAsync(settings with
                {
                    Reporting = settings.Reporting with { HubCertificateThumbprint = actual },
                }, cancellationToken)
                .ConfigureAwait(false);
            _logger.LogInformation("Центр отчётов запомнен по отпечатку {Thumbprint}: дальше принимаются только его списки", actual);
            return true;
        }

        // Thumbprints are hex strings, so letter case is ignored.
        if (string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        _logger.LogError(
            "Список отключённых клиентов подписан чужим центром: ожидался отпечаток {Expected}, получен {Actual}. Список не принят",
            expected, actual);
        return false;
    }

    private static async Task<X509Certificate2?> TryReadAuthorityAsync(
        IStorageProvider provider, string folder, CancellationToken cancellationToken)
    {
        var path = RemotePath.Combine(folder, "hub-ca.crt");
        var pem = await TryDownloadTextAsync(provider, path, cancellationToken).ConfigureAwait(false);
        if (pem is null)
        {
            return null;
        }

        try
        {
            // A malformed or non-certificate PEM yields null through the catches below rather than
            // an exception.
            return X509Certificate2.CreateFromPem(pem);
        }
        catch (CryptographicException)
        {
            return null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    private static async Task<string?> TryDownloadTextAsync(
        IStorageProvider provider, string path, CancellationToken cancellationToken)
    {
        // A missing file yields null, but a failing download throws to the caller.
        var info = await provider.GetFileInfoAsync(path, cancellationToken).ConfigureAwait(false);
        if (info is null)
        {
            return null;
        }

        using var buffer = new MemoryStream();
        await provider.DownloadAsync(path, buffer, progress: null, cancellationToken).ConfigureAwait(false);
        // The content is decoded as UTF-8.
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    private BlockListState? ReadState()
    {
        try
        {
            // A missing or unreadable state file counts as no cached list, which means no block.
            // Other exception types propagate.
            if (!File.Exists(_statePath))
            {
                return null;
            }

            return BackupJson.Deserialize<BlockListState>(File.ReadAllText(_statePath));
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException)
        {
            _logger.LogError(ex, "Файл {Path} с последним списком отключённых клиентов не прочитан", _statePath);
            return null;
        }
    }

    private void WriteState(BlockListState state)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
            // Writing to a temporary file and then moving it means an interrupted write leaves the
            // previous state file intact.
            var temporary = _statePath + ".tmp";
            File.WriteAllText(temporary, BackupJson.Serialize(state));
            File.Move(temporary, _statePath, overwrite: true);
        }
        catch (IOException ex)
        {
            _logger.LogWarning(ex, "Последний список отключённых клиентов не сохранён в {Path}", _statePath);
        }
    }
}
