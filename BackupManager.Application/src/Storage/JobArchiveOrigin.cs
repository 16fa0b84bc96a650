namespace BackupManager.Application.Storage;

/// <summary>В какой из папок задания лежит архив.</summary>
public enum JobArchiveOrigin
{
    /// <summary>Корень хранилища — папка задания.</summary>
    Root,
    /// <summary>Прежняя подпапка с именем задания.</summary>
    LegacyNamedFolder,
    /// <summary>Самая старая подпапка <c>job-{id}</c>.</summary>
    LegacyIdFolder
}
