namespace BackupManager.Core.Abstractions;

public enum ArchiveVerificationLevel
{
    /// <summary>Каталог архива и backup.json, без чтения данных.</summary>
    StructureOnly,

    /// <summary>Все записи читаются и сверяются по контрольным суммам.</summary>
    Full,
}
