namespace BackupManager.Core.Updates;

/// <summary>Обновление не получено или не установлено; текст — для человека.</summary>
public sealed class UpdateException(string message, Exception? innerException) : Exception(message, innerException);
