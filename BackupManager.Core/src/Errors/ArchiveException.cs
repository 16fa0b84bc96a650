using BackupManager.Core.Model;

namespace BackupManager.Core.Errors;

/// <summary>Архив не создан, не открыт или повреждён.</summary>
public sealed class ArchiveException(string userMessage, string technicalDetails, Exception? innerException = null)
    : BackupManagerException(ErrorCategory.Archive, userMessage, technicalDetails, innerException);
