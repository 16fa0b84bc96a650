using BackupManager.Core.Abstractions;
using BackupManager.Core.Model;
using BackupManager.Core.Naming;

namespace BackupManager.Application.Storage;

/// <summary>Архив задания на хранилище: файл, разобранное имя, папка и чем доказана принадлежность.</summary>
public sealed record JobArchive(RemoteFileInfo File, ArchiveName Parsed, JobArchiveLocation Location, OwnershipProof Proof)
{
    /// <summary>Метаданные, если их уже прочитали; иначе <c>null</c>.</summary>
    public BackupMetadata? Metadata { get; init; }
}
