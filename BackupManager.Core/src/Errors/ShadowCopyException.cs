namespace BackupManager.Core.Errors;

/// <summary>Теневая копия томов не создана; текст — причина для пользователя.</summary>
public sealed class ShadowCopyException(string message, Exception? innerException = null) : Exception(message, innerException);
