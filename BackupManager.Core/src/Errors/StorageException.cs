using BackupManager.Core.Model;

namespace BackupManager.Core.Errors;

/// <summary>Сбой хранилища: подключение, вход, запись или чтение.</summary>
public sealed class StorageException(ErrorCategory category, string userMessage, string technicalDetails, Exception? innerException = null)
    : BackupManagerException(category, userMessage, technicalDetails, innerException);
