using System.Runtime.InteropServices;
using BackupManager.Application.Storage;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Errors;
using BackupManager.Core.Model;
using BackupManager.Core.Storage;
using BackupManager.Infrastructure.FileSystem;
using Microsoft.Extensions.Logging;

namespace BackupManager.Infrastructure.Storage;

/// <summary>
/// Сетевая папка Windows (<c>\\сервер\папка</c>) или папка на диске; в Linux — локальная или смонтированная папка.
/// Адрес делится <see cref="SharePath"/> на точку монтирования и папку внутри неё; с именем пользователя
/// вход в сетевую папку идёт через <see cref="INetworkShareConnector"/>. Файлы — обычным System.IO.
/// </summary>
public sealed class NetworkShareStorageProvider : IStorageProvider
{
    private readonly StorageTarget _target;
    private readonly string? _password;
    private readonly INetworkShareConnector _connector;
    private readonly ILogger<NetworkShareStorageProvider> _logger;
    private readonly string _remoteRoot;
    private readonly string _mount;
    private readonly string _inner;
    private IAsyncDisposable? _session;
    private bool _disposed;

    public NetworkShareStorageProvider(StorageTarget target, string? password, INetworkShareConnector connector,
        ILogger<NetworkShareStorageProvider> logger)
    {
        _target = target;
        _password = password;
        _connector = connector;
        _logger = logger;
        _remoteRoot = RemotePath.Normalize(target.RemoteRootPath);
        (_mount, _inner) = SharePath.Split(target.Host);
        if (_mount.Length == 0)
        {
            throw new ConfigurationException("Не указан путь к сетевой папке или папке на диске.", "StorageTarget.Host пуст.");
        }
        if (IsUnc && !OperatingSystem.IsWindows())
        {
            throw new ConfigurationException(
                "Сетевая папка Windows здесь недоступна: смонтируйте её и укажите путь к точке монтирования.",
                $"Адрес «{target.Host}» на платформе {RuntimeInformation.OSDescription}.");
        }
    }

    private bool IsUnc => _mount.StartsWith(@"\\", StringComparison.Ordinal);

    public async Task<StorageTestResult> TestConnectionAsync(string remotePath, CancellationToken cancellationToken)
    {
        var steps = new List<StorageTestStep>();
        var probePath = RemotePath.EnsureInside(_remoteRoot, remotePath, "проверка соединения");
        try
        {
            await EnsureConnectedAsync(cancellationToken);
            if (!Directory.Exists(PathUtilities.ToExtendedPath(_mount)))
            {
                throw new StorageException(ErrorCategory.Network, $"Папка «{_mount}» недоступна.", $"Точка монтирования «{_mount}» не найдена.");
            }
            steps.Add(new StorageTestStep("Подключение", true,
                string.IsNullOrWhiteSpace(_target.Username) ? _mount : $"{_mount}, пользователь «{_target.Username}»"));

            await EnsureDirectoryAsync(probePath, cancellationToken);
            steps.Add(new StorageTestStep("Каталог", true, $"доступен «{probePath}»"));

            var marker = RemotePath.Combine(probePath, $".bm-test-{Guid.NewGuid():N}.tmp");
            var content = "BackupManager connection test"u8.ToArray();
            using (var stream = new MemoryStream(content))
            {
                await UploadAsync(stream, marker, content.Length, null, cancellationToken);
            }
            var info = await GetFileInfoAsync(marker, cancellationToken);
            await DeleteFileAsync(marker, cancellationToken);
            if (info?.SizeBytes != content.Length)
            {
                steps.Add(new StorageTestStep("Запись", false, $"размер проверочного файла {info?.SizeBytes} вместо {content.Length}"));
                return new StorageTestResult
                {
                    Success = false, Steps = steps, ErrorCategory = ErrorCategory.StorageFull,
                    Summary = "Файл записан, но его размер не совпал с отправленным."
                };
            }
            steps.Add(new StorageTestStep("Запись", true, "проверочный файл записан, проверен и удалён"));
            return new StorageTestResult
            {
                Success = true, Steps = steps,
                Summary = $"Папка «{_target.Host}» доступна, каталог «{probePath}» доступен для записи."
            };
        }
        catch (BackupManagerException ex)
        {
            _logger.LogWarning("Проверка хранилища {Host} не прошла: {Details}", _target.Host, ex.TechnicalDetails);
            steps.Add(new StorageTestStep(steps.Count == 0 ? "Подключение" : steps.Count == 1 ? "Каталог" : "Запись", false, ex.TechnicalDetails));
            return new StorageTestResult { Success = false, Steps = steps, Summary = ex.UserMessage, ErrorCategory = ex.Category };
        }
    }

    public Task EnsureDirectoryAsync(string remotePath, CancellationToken cancellationToken) =>
        RunAsync("создание каталога", remotePath, local => { Directory.CreateDirectory(local); return true; }, cancellationToken);

    public Task<bool> DirectoryExistsAsync(string remotePath, CancellationToken cancellationToken) =>
        RunAsync("проверка каталога", remotePath, Directory.Exists, cancellationToken);

    public Task<IReadOnlyList<string>> ListDirectoriesAsync(string remotePath, CancellationToken cancellationToken) =>
        RunAsync<IReadOnlyList<string>>("список каталогов", remotePath, local =>
            Directory.Exists(local)
                ? new DirectoryInfo(local).EnumerateDirectories()
                    .Select(d => RemotePath.Combine(RemotePath.EnsureInside(_remoteRoot, remotePath, "список каталогов"), d.Name))
                    .ToList()
                : [], cancellationToken);

    public Task<IReadOnlyList<RemoteFileInfo>> ListFilesAsync(string remotePath, CancellationToken cancellationToken) =>
        RunAsync<IReadOnlyList<RemoteFileInfo>>("получение списка файлов", remotePath, local =>
            Directory.Exists(local)
                ? new DirectoryInfo(local).EnumerateFiles()
                    .Select(f => Describe(f, RemotePath.Combine(RemotePath.EnsureInside(_remoteRoot, remotePath, "получение списка файлов"), f.Name)))
                    .ToList()
                : [], cancellationToken);

    public Task<RemoteFileInfo?> GetFileInfoAsync(string remotePath, CancellationToken cancellationToken) =>
        RunAsync("сведения о файле", remotePath, local =>
            File.Exists(local) ? Describe(new FileInfo(local), RemotePath.EnsureInside(_remoteRoot, remotePath, "сведения о файле")) : null,
            cancellationToken);

    public async Task UploadAsync(Stream source, string remotePath, long? expectedLength, IProgress<TransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var total = expectedLength ?? (source.CanSeek ? source.Length - source.Position : 0);
        await RunAsync("загрузка", remotePath, async local =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(local)!);
            await using var target = new FileStream(local, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.Asynchronous);
            await CopyAsync(source, target, total, progress, cancellationToken);
            return true;
        }, cancellationToken);
    }

    public async Task DownloadAsync(string remotePath, Stream destination, IProgress<TransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        await RunAsync("скачивание", remotePath, async local =>
        {
            await using var source = new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.Asynchronous);
            await CopyAsync(source, destination, source.Length, progress, cancellationToken);
            return true;
        }, cancellationToken);
    }

    public async Task RenameAsync(string fromRemotePath, string toRemotePath, CancellationToken cancellationToken)
    {
        var to = ToLocal(RemotePath.EnsureInside(_remoteRoot, toRemotePath, "переименование"));
        await RunAsync("переименование", fromRemotePath, local => { File.Move(local, to, overwrite: true); return true; }, cancellationToken);
    }

    public Task DeleteFileAsync(string remotePath, CancellationToken cancellationToken) =>
        RunAsync("удаление", remotePath, local => { File.Delete(local); return true; }, cancellationToken);

    /// <summary>Объём — свободное место диска или тома сетевой папки.</summary>
    public Task<StorageCapacity?> GetCapacityAsync(string remotePath, CancellationToken cancellationToken) =>
        RunAsync("замер места", remotePath, local =>
        {
            var existing = local;
            while (!Directory.Exists(existing) && Path.GetDirectoryName(existing) is { } parent)
            {
                existing = parent;
            }
            if (OperatingSystem.IsWindows())
            {
                return GetDiskFreeSpaceEx(existing, out var free, out var total, out _)
                    ? new StorageCapacity((long)total, (long)free, "disk-free-space")
                    : null;
            }
            var drive = new DriveInfo(existing);
            return new StorageCapacity(drive.TotalSize, drive.AvailableFreeSpace, "disk-free-space");
        }, cancellationToken);

    /// <summary>Другие общие папки того же сервера; у папки на диске их нет.</summary>
    public async Task<IReadOnlyList<string>> ListServerSharesAsync(CancellationToken cancellationToken)
    {
        if (!IsUnc)
        {
            return [];
        }
        await EnsureConnectedAsync(cancellationToken);
        return await _connector.ListSharesAsync(_mount.TrimStart('\\').Split('\\')[0], cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        if (_session is not null)
        {
            await _session.DisposeAsync();
        }
    }

    private async Task EnsureConnectedAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Без имени пользователя в папку входит учётная запись службы.
        if (_session is null && IsUnc && !string.IsNullOrWhiteSpace(_target.Username))
        {
            _session = await _connector.ConnectAsync(_mount, _target.Username.Trim(), _password ?? string.Empty, cancellationToken);
        }
    }

    private string ToLocal(string remotePath)
    {
        var relative = RemotePath.Combine(_inner, remotePath).TrimStart('/');
        return PathUtilities.ToExtendedPath(relative.Length == 0
            ? _mount
            : Path.Combine(_mount, relative.Replace('/', Path.DirectorySeparatorChar)));
    }

    private static RemoteFileInfo Describe(FileInfo file, string fullPath) => new()
    {
        Name = file.Name,
        FullPath = fullPath,
        SizeBytes = file.Length,
        ModifiedUtc = new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero)
    };

    private static async Task CopyAsync(Stream source, Stream target, long total, IProgress<TransferProgress>? progress,
        CancellationToken cancellationToken)
    {
        var buffer = new byte[1 << 20];
        long done = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            done += read;
            progress?.Report(new TransferProgress(done, total));
        }
    }

    private Task<T> RunAsync<T>(string operation, string remotePath, Func<string, T> action, CancellationToken cancellationToken) =>
        RunAsync(operation, remotePath, local => Task.Run(() => action(local), cancellationToken), cancellationToken);

    private async Task<T> RunAsync<T>(string operation, string remotePath, Func<string, Task<T>> action, CancellationToken cancellationToken)
    {
        var local = ToLocal(RemotePath.EnsureInside(_remoteRoot, remotePath, operation));
        await EnsureConnectedAsync(cancellationToken);
        try
        {
            return await action(local);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw Classify(ex, operation, local);
        }
    }

    private StorageException Classify(Exception ex, string operation, string local)
    {
        var subject = $"Операция «{operation}», путь «{local}», папка «{_target.Host}»: {ex.GetType().Name}: {ex.Message}";
        // 0x70 — нет места на диске, 0x27 — диск заполнен.
        return ex switch
        {
            UnauthorizedAccessException => new StorageException(ErrorCategory.StorageFull,
                "Нет доступа к папке хранилища: проверьте права учётной записи.", subject, ex),
            IOException when (ex.HResult & 0xFFFF) is 0x70 or 0x27 => new StorageException(ErrorCategory.StorageFull,
                "В папке хранилища не хватает места.", subject, ex),
            DirectoryNotFoundException or FileNotFoundException when !Directory.Exists(PathUtilities.ToExtendedPath(_mount)) =>
                new StorageException(ErrorCategory.Network, $"Папка «{_mount}» недоступна: проверьте путь и сеть.", subject, ex),
            FileNotFoundException or DirectoryNotFoundException => new StorageException(ErrorCategory.Input,
                "Файл или каталог в папке хранилища не найден.", subject, ex),
            _ => new StorageException(ErrorCategory.Input, "Ошибка чтения или записи в папке хранилища.", subject, ex)
        };
    }

    [DllImport("kernel32.dll", EntryPoint = "GetDiskFreeSpaceExW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetDiskFreeSpaceEx(string directory, out ulong freeBytesAvailable, out ulong totalBytes, out ulong totalFreeBytes);
}
