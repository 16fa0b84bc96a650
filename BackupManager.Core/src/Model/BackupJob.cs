using System.Text.Json.Serialization;

namespace BackupManager.Core.Model;

/// <summary>Задание резервного копирования, как его хранит служба и правит окно.</summary>
public sealed record BackupJob
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public bool Enabled { get; init; } = true;
    /// <summary>Имя клиента для отчётов в центр; null — имя по умолчанию.</summary>
    public string? ClientName { get; init; }
    /// <summary>Вид задания; null у заданий прежней версии.</summary>
    public JobKind? Kind { get; init; }
    public BackupType Type { get; init; }
    public ScheduleDefinition Schedule { get; init; } = new();
    public ShadowCopyMode ShadowCopy { get; init; }
    public IReadOnlyList<BackupSource> Sources { get; init; } = [];
    public FilterRules Filters { get; init; } = new();
    public ArchiveCompressionLevel Compression { get; init; }
    /// <summary>Для файлового задания с полными копиями: каждая папка отдельным архивом.</summary>
    public bool ArchivePerItem { get; init; }
    public string? TempDirectory { get; init; }
    public bool DeleteLocalArchiveAfterUpload { get; init; } = true;
    public bool FailOnUnreadableSourceFile { get; init; }
    /// <summary>Секрет с паролем архива; null — архив не шифруется.</summary>
    public string? ArchivePasswordSecretId { get; init; }
    public DatabaseSource? Database { get; init; }
    public OneCSource? OneC { get; init; }
    public StorageTarget Storage { get; init; } = new();
    public IReadOnlyList<StorageTarget> AdditionalStorages { get; init; } = [];
    /// <summary>Подпапка задания в прежнем формате; null — папка задания = корень хранилища.</summary>
    public string? RemoteFolderName { get; init; }
    public RetentionSettings Retention { get; init; } = new();
    public RetrySettings Retry { get; init; } = new();
    /// <summary>Задание получено из центра и управляется им.</summary>
    public bool ManagedByHub { get; init; }

    /// <summary>Основное хранилище и дополнительные, по порядку; никогда не пусто.</summary>
    [JsonIgnore]
    public IReadOnlyList<StorageTarget> AllStorages => [Storage, .. AdditionalStorages];

    /// <summary>То же задание с другим основным хранилищем.</summary>
    public BackupJob OnStorage(StorageTarget storage) => this with { Storage = storage };
}
