namespace BackupManager.Core.Abstractions;

/// <summary>Почему файл или папка не попали в копию.</summary>
public enum ScanIssueKind
{
    /// <summary>Источник (корень) не найден.</summary>
    SourceMissing,
    AccessDenied,
    IoError,
    ReadError,
    PathTooLong,
    FileTooLarge,
    SymlinkSkipped,
}
