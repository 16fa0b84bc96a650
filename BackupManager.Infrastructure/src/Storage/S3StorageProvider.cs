/*
 * Implements the storage provider contract over an S3-compatible bucket through the AWS SDK
 * client. Each path-taking public operation first confines its path to the configured remote root
 * with RemotePath.EnsureInside and turns it into a key without a leading slash. It then calls the
 * service and converts failures through Classify into a StorageException that carries a category,
 * a user message and technical details. Uploads go as one PUT up to 64 MiB and as a multipart
 * upload otherwise, and any failed multipart upload is aborted before the exception propagates.
 * Renames are a server-side copy (multipart above 5 GiB) followed by deleting the source, and that
 * copy is where Object Lock retention is applied. Listings page through ListObjectsV2 with a '/'
 * delimiter so key prefixes act as directories.
 */
using System.Net;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Errors;
using BackupManager.Core.Model;
using BackupManager.Core.Storage;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.Extensions.Logging;

namespace BackupManager.Infrastructure.Storage;

/// <summary>
/// Хранилище S3.
///
/// Нюансы S3, учтенные провайдером:
///   * переименование выполняется серверным Copy → Delete;
///   * объекты больше 5 ГБ копируются по частям (UploadPartCopy);
///   * каталоги эмулируются префиксами ключей.
///
/// Незаконченные multipart-загрузки отменяются сразу после ошибки, чтобы не
/// оставлять сиротские части в бакете.
/// </summary>
public sealed class S3StorageProvider : IStorageProvider, IAsyncDisposable
{
    /// <summary>
    /// 5 GiB, 5,368,709,120 bytes; RenameAsync copies an object up to this size inclusive with one
    /// CopyObject call and switches to CopyInPartsAsync above it.
    /// </summary>
    private const long SingleCopyLimit = 5L * 1024 * 1024 * 1024; // 5 ГБ: порог CopyObject
    /// <summary>
    /// 64 MiB, 67,108,864 bytes, used three ways: the largest upload sent as a single PUT, the size
    /// of each multipart upload part and copy part, and the buffer allocated once per multipart
    /// upload.
    /// </summary>
    private const long PartSize = 64L * 1024 * 1024;              // 64 МБ: часть multipart

    private readonly StorageTarget _target;
    private readonly ILogger<S3StorageProvider> _logger;
    /// <summary>
    /// Normalized remote root; every path-taking operation passes its path through
    /// RemotePath.EnsureInside against this value before building a key.
    /// </summary>
    private readonly string _remoteRoot;
    private readonly string _bucket;
    /// <summary>
    /// Client used for all requests; DisposeAsync disposes it, including a client passed in through
    /// the second constructor, so the caller must not reuse that client afterwards.
    /// </summary>
    private readonly IAmazonS3 _s3;

    /// <param name="secretKey">Секретный ключ доступа.</param>
    public S3StorageProvider(StorageTarget target, string secretKey, ILogger<S3StorageProvider> logger)
        : this(target, CreateClient(target, secretKey), logger) { }

    /// <summary>Перегрузка с готовым клиентом S3.</summary>
    public S3StorageProvider(StorageTarget target, IAmazonS3 client, ILogger<S3StorageProvider> logger)
    {
        _target = target;
        _logger = logger;
        _remoteRoot = RemotePath.Normalize(target.RemoteRootPath);
        // An empty or whitespace-only bucket name stops construction with a
        // ConfigurationException; otherwise surrounding spaces are trimmed before the name is used
        // in every request.
        _bucket = string.IsNullOrWhiteSpace(target.S3Bucket)
            ? throw new ConfigurationException("Не указан бакет S3.", $"Storage.S3Bucket пуст для {target.Host}.")
            : target.S3Bucket.Trim();
        _s3 = client;
    }

    /// <summary>
    /// Builds a client whose credentials are the target's user name as access key ID plus the given
    /// secret; this client is owned by the provider and released in DisposeAsync.
    /// </summary>
    private static IAmazonS3 CreateClient(StorageTarget target, string secretKey)
    {
        // Хост хранилища: ожидается полный URL сервиса. Если схема не указана,
        // подставляется https://.
        var host = target.Host.Trim();
        var url = host.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
               || host.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                ? host
                : "https://" + host;

        // Timeout comes from the target's DataTimeout, and MaxErrorRetry 2 lets the SDK repeat a
        // failed request up to two more times before the exception reaches Classify.
        var config = new AmazonS3Config
        {
            ServiceURL = url,
            AuthenticationRegion = target.S3Region,
            // Путь вида http://host/bucket/key: единственный стиль, который задается
            // адресом сервиса и работает с любым сервисом S3.
            ForcePathStyle = true,
            Timeout = target.DataTimeout,
            MaxErrorRetry = 2,
            // Контрольную сумму считаем и проверяем только там, где этого требует API.
            RequestChecksumCalculation = RequestChecksumCalculation.WHEN_REQUIRED,
            ResponseChecksumValidation = ResponseChecksumValidation.WHEN_REQUIRED,
        };
        return new AmazonS3Client(new BasicAWSCredentials(target.Username, secretKey), config);
    }

    /// <summary>
    /// Turns a remote path into an object key: the path is normalized and all leading slashes are
    /// dropped, so if Normalize yields /backups/daily the key is backups/daily, and the root
    /// becomes the empty key.
    /// </summary>
    private static string Key(string path) => RemotePath.Normalize(path).TrimStart('/');

    private static string Prefix(string path)
    {
        var key = Key(path);
        // Directory prefix for listings: a non-empty key gets a trailing slash so backups/daily
        // does not also match backups/daily2; the root yields an empty prefix, which lists from
        // the top of the bucket.
        return key.Length == 0 ? string.Empty : key + "/";
    }

    public async Task<StorageTestResult> TestConnectionAsync(string? remotePath, CancellationToken cancellationToken)
    {
        var steps = new List<StorageTestStep>();
        // Only this path check runs outside the try, so a path outside the root throws to the
        // caller instead of being reported as a failed step.
        var target = RemotePath.EnsureInside(_remoteRoot, remotePath, "проверка соединения");
        try
        {
            // Список без ключа: проверяет адрес сервиса и ключи одним запросом.
            await _s3.ListObjectsV2Async(new ListObjectsV2Request
            {
                BucketName = _bucket,
                Prefix = Prefix(target),
                MaxKeys = 1,
            }, cancellationToken);
            // Reaching this point means the endpoint answered and the signed request was accepted,
            // so the connection and login steps are recorded as passed together.
            steps.Add(new StorageTestStep("Подключение", true,
                $"{_target.Host}, бакет «{_bucket}»"));
            steps.Add(new StorageTestStep("Вход", true, $"ключ доступа «{_target.Username}»"));

            // Проверка записи: небольшой временный объект с уникальным именем,
            // потом контрольное чтение размера и удаление.
            var probe = RemotePath.Combine(target, $".bm-test-{Guid.NewGuid():N}.tmp");
            // The probe body is 29 bytes, so UploadAsync sends it with its exact length on the
            // single-PUT path.
            var data = "BackupManager connection test"u8.ToArray();
            using (var stream = new MemoryStream(data))
                await UploadAsync(stream, probe, data.Length, null, cancellationToken);
            var info = await GetFileInfoAsync(probe, cancellationToken);
            // The probe is deleted before its size is compared, so it is removed whether the check
            // passes or not; a null info, meaning the object was not found, also fails the
            // comparison below.
            await DeleteFileAsync(probe, cancellationToken);
            if (info?.SizeBytes != data.Length)
            {
                steps.Add(new StorageTestStep("Запись", false,
                    $"размер проверочного объекта {info?.SizeBytes} вместо {data.Length}"));
                // A size mismatch is returned as a failed result rather than thrown, under the
                // StorageFull category.
                return new StorageTestResult
                {
                    Success = false,
                    Steps = steps,
                    Summary = "Сервис принял объект, но его размер не совпал с отправленным.",
                    ErrorCategory = ErrorCategory.StorageFull,
                };
            }
            steps.Add(new StorageTestStep("Запись", true,
                "проверочный объект загружен, проверен и удалён"));

            // Защита от удаления проверяется, только если она задана в задании.
            if (_target.S3ObjectLockDays > 0)
            {
                // Retention is applied later in RenameAsync and needs Object Lock enabled on the
                // bucket; this step checks that up front, and only a missing lock configuration is
                // read as disabled while other errors go to the outer catch.
                var lockEnabled = false;
                try
                {
                    var cfg = await _s3.GetObjectLockConfigurationAsync(
                        new GetObjectLockConfigurationRequest { BucketName = _bucket }, cancellationToken);
                    lockEnabled = cfg.ObjectLockConfiguration?.ObjectLockEnabled
                        == ObjectLockEnabled.Enabled;
                }
                catch (AmazonS3Exception ex)
                    when (ex.ErrorCode == "ObjectLockConfigurationNotFoundError"
                          || ex.StatusCode == HttpStatusCode.NotFound)
                {
                    lockEnabled = false; // бакет создан без блокировки: конфигурации нет
                }
                steps.Add(new StorageTestStep("Защита от удаления", lockEnabled,
                    lockEnabled ? $"блокировка объектов включена, копии защищаются на " +
                                  $"{_target.S3ObjectLockDays} дн."
                                : "у бакета не включена блокировка объектов (Object Lock) — копии защитить нельзя"));
                // A bucket without Object Lock ends the test as a configuration error; by now the
                // steps list holds the passed connection, login and write steps plus this failed
                // one.
                if (!lockEnabled)
                    return new StorageTestResult
                    {
                        Success = false,
                        Steps = steps,
                        Summary = $"У бакета «{_bucket}» не включена блокировка объектов: включите её при создании бакета или уберите защиту из задания.",
                        ErrorCategory = ErrorCategory.Configuration,
                    };
            }

            // Success requires the listing, the full probe round trip and, only when retention is
            // configured, an enabled Object Lock.
            return new StorageTestResult
            {
                Success = true,
                Steps = steps,
                Summary = $"Соединение с {_target.Host} успешно, бакет «{_bucket}», папка «{target}» доступна для записи.",
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // The filter above lets a cancellation escape only when the caller's token requested
            // it, so an SDK timeout surfacing as a cancellation is treated as a failure. An
            // exception already of the application's own error type keeps its category and
            // messages; anything else is classified here.
            var classified = ex as BackupManagerException ?? Classify(ex, "проверка соединения", target);
            _logger.LogWarning(ex, "Проверка хранилища S3 {Host}/{Bucket} не прошла: {Details}",
                _target.Host, _bucket, classified.TechnicalDetails);
            // The failed step is named by where the run stopped: an authentication category always
            // maps to the login step, a failure before any step was recorded maps to the
            // connection step, and every later failure, including one from the lock query, is
            // shown as the write step.
            steps.Add(new StorageTestStep(
                classified.Category == ErrorCategory.Authentication ? "Вход"
                    : steps.Count == 0 ? "Подключение" : "Запись",
                false, classified.TechnicalDetails));
            return new StorageTestResult
            {
                Success = false,
                Steps = steps,
                Summary = classified.UserMessage,
                ErrorCategory = classified.Category,
            };
        }
    }

    public Task EnsureDirectoryAsync(string remotePath, CancellationToken cancellationToken)
    {
        // Объекты S3 не требуют команд создания: каталоги существуют по своему
        // содержимому. Граница RemotePath все равно проверяется; ответ - завершенная задача.
        _ = RemotePath.EnsureInside(_remoteRoot, remotePath, "создание каталога");
        // Since nothing is written, DirectoryExistsAsync keeps returning false for such a
        // directory until some object is uploaded under it.
        return Task.CompletedTask;
    }

    public async Task<IReadOnlyList<RemoteFileInfo>> ListFilesAsync(string? remotePath, CancellationToken cancellationToken)
    {
        var target = RemotePath.EnsureInside(_remoteRoot, remotePath, "получение списка файлов");
        var files = new List<RemoteFileInfo>();
        // ListAsync pages with a '/' delimiter, so only objects directly under the prefix arrive
        // in S3Objects; deeper keys are folded into CommonPrefixes and ignored here.
        await ListAsync(target, response =>
        {
            foreach (var obj in response.S3Objects ?? [])
            {
                // Example: for prefix backups/ the key backups/a.zip gives the name a.zip; an
                // object whose key equals the prefix gives an empty suffix and is skipped, as is
                // any suffix that still holds a slash.
                var suffix = obj.Key[Prefix(target).Length..];
                if (suffix.Length == 0 || suffix.Contains('/')) continue;
                // A missing size is recorded as 0 and a missing modification time as null;
                // LastModified is converted to UTC before it is wrapped in a DateTimeOffset.
                files.Add(new RemoteFileInfo
                {
                    Name = suffix,
                    FullPath = RemotePath.Combine(target, suffix),
                    SizeBytes = obj.Size ?? 0,
                    ModifiedUtc = obj.LastModified is { } m ? new DateTimeOffset(m.ToUniversalTime()) : null,
                });
            }
        }, cancellationToken);
        return files;
    }

    public async Task<IReadOnlyList<string>> ListDirectoriesAsync(string? remotePath, CancellationToken cancellationToken)
    {
        var target = RemotePath.EnsureInside(_remoteRoot, remotePath, "список каталогов");
        var directories = new List<string>();
        await ListAsync(target, response =>
        {
            foreach (var prefix in response.CommonPrefixes ?? [])
            {
                // Each common prefix is the listing prefix plus one level and a trailing slash,
                // e.g. backups/daily/ under backups/ gives daily, which is returned as the full
                // remote path built from target and name, not as a bare name.
                var name = prefix[Prefix(target).Length..].TrimEnd('/');
                if (name.Length > 0)
                    directories.Add(RemotePath.Combine(target, name));
            }
        }, cancellationToken);
        return directories;
    }

    public async Task<bool> DirectoryExistsAsync(string? remotePath, CancellationToken cancellationToken)
    {
        var target = RemotePath.EnsureInside(_remoteRoot, remotePath, "проверка каталога");
        if (Key(target).Length == 0)
            return true; // корень хранилища есть всегда
        try
        {
            // One key under the prefix is enough, so MaxKeys 1 keeps the request small; a
            // directory exists only while it holds at least one object.
            var response = await _s3.ListObjectsV2Async(new ListObjectsV2Request
            {
                BucketName = _bucket,
                Prefix = Prefix(target),
                MaxKeys = 1,
            }, cancellationToken);
            // A KeyCount missing from the response counts as zero, i.e. the directory is reported
            // absent.
            return (response.KeyCount ?? 0) > 0;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            throw Classify(ex, "проверка каталога", target);
        }
    }

    public async Task<RemoteFileInfo?> GetFileInfoAsync(string remotePath, CancellationToken cancellationToken)
    {
        var target = RemotePath.EnsureInside(_remoteRoot, remotePath, "сведения о файле");
        try
        {
            // A HEAD request reads size and modification time without downloading the body.
            var response = await _s3.GetObjectMetadataAsync(_bucket, Key(target), cancellationToken);
            return new RemoteFileInfo
            {
                Name = RemotePath.GetFileName(target),
                FullPath = target,
                SizeBytes = response.ContentLength,
                ModifiedUtc = response.LastModified is { } m ? new DateTimeOffset(m.ToUniversalTime()) : null,
            };
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            return null; // отсутствие объекта штатный ответ, не ошибка
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            throw Classify(ex, "сведения о файле", target);
        }
    }

    public async Task UploadAsync(Stream source, string remotePath, long? expectedLength,
        IProgress<TransferProgress>? progress, CancellationToken cancellationToken)
    {
        var target = RemotePath.EnsureInside(_remoteRoot, remotePath, "загрузка");
        // Length to send: the caller's expected length wins; otherwise the bytes remaining from
        // the current position of a seekable stream; otherwise -1 for unknown. Example: a seekable
        // 100 MB stream at position 10 MB gives 90 MB.
        var total = expectedLength ?? (source.CanSeek ? source.Length - source.Position : -1);
        try
        {
            // Known lengths from 0 up to PartSize inclusive go in one PUT, an empty stream
            // included; an unknown length (-1) and anything above 64 MiB take the multipart path.
            if (total >= 0 && total <= PartSize)
            {
                // Маленький файл: одним запросом, длину передаем явно.
                var request = new PutObjectRequest
                {
                    BucketName = _bucket,
                    Key = Key(target),
                    InputStream = source,
                    AutoCloseStream = false,
                    UseChunkEncoding = false,
                };
                // Chunked encoding is off and Content-Length is set to total, so the service
                // expects exactly that many bytes; AutoCloseStream false leaves the caller's
                // stream open.
                request.Headers.ContentLength = total;
                await _s3.PutObjectAsync(request, cancellationToken);
                // Single-PUT progress is reported once, as complete, after the request succeeds.
                progress?.Report(new TransferProgress(total, total));
                return;
            }
            await UploadInPartsAsync(source, Key(target), total, progress, cancellationToken);
        }
        catch (Exception ex) when (ex is not BackupManagerException && (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested))
        {
            // Exceptions of the application's own type pass through unchanged; others, including
            // those rethrown by UploadInPartsAsync after its abort, are classified with the upload
            // path.
            throw Classify(ex, "загрузка", target);
        }
    }

    /// <summary>
    /// Многочастная загрузка: части по <see cref="PartSize"/> байт, при ошибке -
    /// отмена, чтобы не оставлять сиротские части на сервисе S3.
    /// </summary>
    private async Task UploadInPartsAsync(Stream source, string key, long total,
        IProgress<TransferProgress>? progress, CancellationToken cancellationToken)
    {
        // The upload is started before the try, so if initiation itself fails there is no upload
        // ID and nothing to abort.
        var started = await _s3.InitiateMultipartUploadAsync(new InitiateMultipartUploadRequest
        {
            BucketName = _bucket,
            Key = key,
        }, cancellationToken);

        var parts = new List<PartETag>();
        // One PartSize buffer is reused for every part, so each part is sent and acknowledged
        // before the next read overwrites it.
        var buffer = new byte[PartSize];
        long sent = 0;
        try
        {
            var number = 1;
            while (true)
            {
                var length = await ReadFullAsync(source, buffer, cancellationToken);
                // The first part is always sent, even from an empty stream, so the upload has at
                // least one part to complete; an empty read on a later pass means the previous
                // part ended exactly at the end of the stream.
                if (length == 0 && number > 1) break;
                // The part stream wraps only the filled length of the shared buffer and is
                // read-only.
                using (var part = new MemoryStream(buffer, 0, length, writable: false))
                {
                    var response = await _s3.UploadPartAsync(new UploadPartRequest
                    {
                        BucketName = _bucket,
                        Key = key,
                        UploadId = started.UploadId,
                        PartNumber = number,
                        PartSize = length,
                        InputStream = part,
                        IsLastPart = length < buffer.Length,
                    }, cancellationToken);
                    // Each part's ETag is kept with its number; CompleteMultipartUpload receives
                    // the whole list to assemble the object in part order.
                    parts.Add(new PartETag(number, response.ETag));
                    sent += length;
                    // With an unknown length the bytes sent so far also serve as the total, so
                    // each report reads as complete until the next part goes out.
                    progress?.Report(new TransferProgress(sent, total > 0 ? total : sent));
                    // Worked case: 150 MiB of unknown length gives reads of 64, 64 and 22 MiB; the
                    // third is short, flagged IsLastPart, and ends the loop. At exactly 128 MiB
                    // both reads are full and a third read returns 0, which ends the loop at the
                    // check above.
                    if (length < buffer.Length) break; // последняя, неполная часть
                }
                number++;
            }

            await _s3.CompleteMultipartUploadAsync(new CompleteMultipartUploadRequest
            {
                BucketName = _bucket,
                Key = key,
                UploadId = started.UploadId,
                PartETags = parts,
            }, cancellationToken);
        }
        catch
        {
            // Незаконченную загрузку отменяем немедленно.
            await AbortQuietlyAsync(key, started.UploadId);
            // Any failure, cancellation included, aborts the upload first and then rethrows the
            // original exception to UploadAsync.
            throw;
        }
    }

    public async Task DownloadAsync(string remotePath, Stream destination,
        IProgress<TransferProgress>? progress, CancellationToken cancellationToken)
    {
        var target = RemotePath.EnsureInside(_remoteRoot, remotePath, "скачивание");
        try
        {
            // The response holds the open HTTP body and is disposed when the method ends; the
            // destination is only written to and stays open for the caller.
            using var response = await _s3.GetObjectAsync(_bucket, Key(target), cancellationToken);
            var total = response.ContentLength;
            // Copies in 1 MiB blocks, reporting cumulative bytes against ContentLength after each
            // write.
            var buffer = new byte[1024 * 1024];
            long received = 0;
            int read;
            while ((read = await response.ResponseStream.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                received += read;
                progress?.Report(new TransferProgress(received, total));
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            throw Classify(ex, "скачивание", target);
        }
    }

    public async Task RenameAsync(string fromRemotePath, string toRemotePath, CancellationToken cancellationToken)
    {
        // У S3 нет переименования: серверный Copy, затем удаление исходного объекта.
        var from = RemotePath.EnsureInside(_remoteRoot, fromRemotePath, "переименование");
        var to = RemotePath.EnsureInside(_remoteRoot, toRemotePath, "переименование");
        try
        {
            var source = Key(from);
            // The source size is read first to choose between one CopyObject and a multipart copy;
            // a missing source fails here with a 404 before anything is copied.
            var size = (await _s3.GetObjectMetadataAsync(_bucket, source, cancellationToken)).ContentLength;
            // Блокировка копии ставится при копировании под окончательное имя.
            // Рабочий файл .uploading не защищается.
            var lockUntil = _target.S3ObjectLockDays > 0
                && !to.EndsWith(".uploading", StringComparison.Ordinal)
                    ? DateTime.UtcNow.AddDays(_target.S3ObjectLockDays)
                    : (DateTime?)null;
            // Example: with S3ObjectLockDays 30, renaming x.uploading to x sets Compliance
            // retention 30 days from now, while a destination ending in .uploading, matched
            // case-sensitively, gets none.
            if (size <= SingleCopyLimit)
            {
                var request = new CopyObjectRequest
                {
                    SourceBucket = _bucket,
                    SourceKey = source,
                    DestinationBucket = _bucket,
                    DestinationKey = Key(to),
                };
                if (lockUntil is { } until)
                {
                    request.ObjectLockMode = ObjectLockMode.Compliance;
                    request.ObjectLockRetainUntilDate = until;
                }
                await _s3.CopyObjectAsync(request, cancellationToken);
            }
            else
            {
                await CopyInPartsAsync(source, Key(to), size, lockUntil, cancellationToken);
            }
            // The source is deleted only after the copy succeeds, so a failed copy leaves the
            // original in place, while a failure of this delete leaves both objects.
            await _s3.DeleteObjectAsync(_bucket, source, cancellationToken);
            if (lockUntil is { } retainUntil)
                _logger.LogInformation("Копия {Path} защищена от удаления до {Until:dd.MM.yyyy}", to, retainUntil);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Classification names both paths so the message shows which rename failed.
            throw Classify(ex, "переименование", $"{from} → {to}");
        }
    }

    /// <summary>Копирование объекта больше 5 ГБ из частей (ограничение API S3).</summary>
    private async Task CopyInPartsAsync(
        string fromKey, string toKey, long size, DateTime? lockUntil, CancellationToken cancellationToken)
    {
        var initiate = new InitiateMultipartUploadRequest { BucketName = _bucket, Key = toKey };
        // Retention is attached when the multipart upload is initiated, matching the lock settings
        // the single CopyObject path puts on its request.
        if (lockUntil is { } until)
        {
            initiate.ObjectLockMode = ObjectLockMode.Compliance;
            initiate.ObjectLockRetainUntilDate = until;
        }
        var started = await _s3.InitiateMultipartUploadAsync(initiate, cancellationToken);
        var parts = new List<PartETag>();
        try
        {
            long offset = 0;
            var number = 1;
            while (offset < size)
            {
                // Byte ranges are inclusive: part 1 covers 0 to 67,108,863 and the last part ends
                // at size minus 1. A 6 GiB object, 6,442,450,944 bytes, gives exactly 96 parts of
                // 64 MiB.
                var last = Math.Min(offset + PartSize, size) - 1;
                var response = await _s3.CopyPartAsync(new CopyPartRequest
                {
                    SourceBucket = _bucket,
                    SourceKey = fromKey,
                    DestinationBucket = _bucket,
                    DestinationKey = toKey,
                    UploadId = started.UploadId,
                    PartNumber = number,
                    FirstByte = offset,
                    LastByte = last,
                }, cancellationToken);
                parts.Add(new PartETag(number, response.ETag));
                // The next range starts right after the last byte copied, so the loop ends once
                // offset reaches size.
                offset = last + 1;
                number++;
            }
            await _s3.CompleteMultipartUploadAsync(new CompleteMultipartUploadRequest
            {
                BucketName = _bucket,
                Key = toKey,
                UploadId = started.UploadId,
                PartETags = parts,
            }, cancellationToken);
        }
        catch
        {
            // Any failure aborts the copy upload under the destination key before rethrowing; the
            // source object is untouched.
            await AbortQuietlyAsync(toKey, started.UploadId);
            throw;
        }
    }

    public async Task DeleteFileAsync(string remotePath, CancellationToken cancellationToken)
    {
        var target = RemotePath.EnsureInside(_remoteRoot, remotePath, "удаление");
        try
        {
            await _s3.DeleteObjectAsync(_bucket, Key(target), cancellationToken);
        }
        // При включённой защите отказ 403 означает, что копия ещё заблокирована.
        catch (AmazonS3Exception ex)
            when (ex.StatusCode == HttpStatusCode.Forbidden && _target.S3ObjectLockDays > 0)
        {
            // A locked copy is reported under the StorageFull category with a message that it is
            // still protected; when no lock days are configured, a 403 goes to Classify instead
            // and counts as an authentication failure.
            throw new StorageException(
                ErrorCategory.StorageFull,
                $"Копия «{RemotePath.GetFileName(target)}» защищена от удаления (Object Lock) — она удалится после конца срока защиты.",
                $"Удаление «{target}» в бакете «{_bucket}» отклонено: {ex.ErrorCode}: {ex.Message}", ex);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            throw Classify(ex, "удаление", target);
        }
    }

    /// <summary>
    /// Перебирает все объекты префикса постранично и передает каждый ответ обработчику.
    /// </summary>
    private async Task ListAsync(string target, Action<ListObjectsV2Response> each, CancellationToken cancellationToken)
    {
        try
        {
            // The '/' delimiter makes the service return direct objects in S3Objects and one
            // CommonPrefixes entry per deeper level, which is what lets key prefixes act as
            // directories.
            var request = new ListObjectsV2Request
            {
                BucketName = _bucket,
                Prefix = Prefix(target),
                Delimiter = "/",
            };
            ListObjectsV2Response response;
            do
            {
                response = await _s3.ListObjectsV2Async(request, cancellationToken);
                each(response);
                // Each page's continuation token is fed into the next request until IsTruncated is
                // no longer true; a null IsTruncated also ends paging.
                request.ContinuationToken = response.NextContinuationToken;
            } while (response.IsTruncated == true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Errors from any page are classified under one listing operation name, so
            // ListFilesAsync and ListDirectoriesAsync report the same operation.
            throw Classify(ex, "получение списка", target);
        }
    }

    private async Task AbortQuietlyAsync(string key, string uploadId)
    {
        try
        {
            // CancellationToken.None lets the abort run even when the upload failed because the
            // caller cancelled.
            await _s3.AbortMultipartUploadAsync(_bucket, key, uploadId, CancellationToken.None);
        }
        catch (Exception ex) when (ex is AmazonServiceException or HttpRequestException or IOException)
        {
            // Only service, HTTP and I/O errors are caught and logged here; the calling catch
            // block still rethrows its original exception afterwards.
            _logger.LogError(ex,
                "Незаконченная загрузка {Key} ({UploadId}) не отменена — уберите её правилом жизненного цикла бакета",
                key, uploadId);
        }
    }

    /// <summary>
    /// Читает из потока до заполнения буфера или конца потока: поток части
    /// обязательно имеет точную длину.
    /// </summary>
    private static async Task<int> ReadFullAsync(Stream source, byte[] buffer, CancellationToken cancellationToken)
    {
        var total = 0;
        // A single ReadAsync may return fewer bytes than requested, so reads repeat until the
        // buffer is full; a short result therefore means end of stream, which UploadInPartsAsync
        // relies on to detect the last part.
        while (total < buffer.Length)
        {
            var read = await source.ReadAsync(buffer.AsMemory(total), cancellationToken);
            if (read == 0) break;
            total += read;
        }
        return total;
    }

    /// <summary>Перевод исключений Amazon в категории журнала и диагностики.</summary>
    private StorageException Classify(Exception ex, string operation, string path)
    {
        // The technical details name the operation, path, service host, bucket and access key ID;
        // the secret key is not part of them.
        var where = $"Операция «{operation}», путь «{path}», сервис {_target.Host}, бакет «{_bucket}», ключ доступа «{_target.Username}»";
        // Arms are tried top to bottom: a 403 or an invalid key or signature is an authentication
        // error, NoSuchBucket is a configuration error, and any other S3 error falls into
        // StorageFull. A TaskCanceledException reaches here only when the caller's token was not
        // cancelled, so it is reported as a timeout.
        return ex switch
        {
            AmazonS3Exception s3Error when s3Error.StatusCode == HttpStatusCode.Forbidden
                || s3Error.ErrorCode is "InvalidAccessKeyId" or "SignatureDoesNotMatch"
                =>
                new StorageException(ErrorCategory.Authentication,
                    "Сервис S3 не принял ключ доступа или у ключа нет прав на этот бакет.",
                    $"{where}. {s3Error.StatusCode} {s3Error.ErrorCode}: {s3Error.Message}", ex),
            AmazonS3Exception s3Error when s3Error.ErrorCode == "NoSuchBucket" =>
                new StorageException(ErrorCategory.Configuration,
                    $"Бакета «{_bucket}» нет: проверьте имя бакета.",
                    $"{where}. {s3Error.ErrorCode}: {s3Error.Message}", ex),
            AmazonS3Exception s3Error =>
                new StorageException(ErrorCategory.StorageFull,
                    "Сервис S3 вернул ошибку при выполнении команды.",
                    $"{where}. HTTP {(int)s3Error.StatusCode} {s3Error.ErrorCode}: {s3Error.Message}", ex),
            HttpRequestException or AmazonClientException or IOException =>
                new StorageException(ErrorCategory.Network,
                    "Не удалось связаться с сервисом S3: проверьте адрес и доступность сети.",
                    $"{where}. {ex.GetType().Name}: {ex.Message}" + (ex.InnerException is {} inner ? $" → {inner.GetType().Name}: {inner.Message}" : ""), ex),
            TimeoutException or TaskCanceledException =>
                new StorageException(ErrorCategory.Timeout,
                    "Сервис S3 не ответил в отведённое время.", $"{where}. {ex.GetType().Name}: {ex.Message}", ex),
            _ =>
                new StorageException(ErrorCategory.Unknown,
                    "При работе с хранилищем произошла непредвиденная ошибка.", $"{where}. {ex.GetType().Name}: {ex.Message}", ex),
        };
    }

    public ValueTask DisposeAsync()
    {
        // Disposes the client synchronously and returns an already completed task; no request may
        // be made through this provider afterwards.
        _s3.Dispose();
        return ValueTask.CompletedTask;
    }
}
