using BackupManager.Core.Abstractions;

namespace BackupManager.Application.Storage;

/// <summary>Что лежит на хранилище от задания.</summary>
public sealed record JobArchiveListing
{
    /// <summary>Архивы задания: с его меткой в имени или в его подпапке <c>job-{id}</c>.</summary>
    public IReadOnlyList<JobArchive> Owned { get; init; } = [];

    /// <summary>
    /// Архивы в прежней подпапке с именем задания, с тем же именем задания, но без его метки
    /// (сделаны до переименования или прежней версией): чьи они, решают метаданные.
    /// </summary>
    public IReadOnlyList<JobArchive> Unproven { get; init; } = [];

    /// <summary>Недоделанные загрузки архивов задания.</summary>
    public IReadOnlyList<RemoteFileInfo> OwnUploads { get; init; } = [];
}
