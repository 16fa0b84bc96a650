namespace BackupManager.Application.Storage;

/// <summary>Чем доказано, что архив принадлежит заданию.</summary>
public enum OwnershipProof
{
    /// <summary>Только меткой задания в имени файла: перед удалением сверяются метаданные.</summary>
    NameTag,
    /// <summary>Архив лежит в подпапке <c>job-{id}</c> этого задания.</summary>
    IdFolder,
    /// <summary>Только именем задания в его прежней подпапке: решают метаданные.</summary>
    FolderName
}
