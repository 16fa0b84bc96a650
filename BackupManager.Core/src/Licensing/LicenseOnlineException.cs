namespace BackupManager.Core.Licensing;

/// <summary>Сервис лицензий не ответил, отказал или ответил непонятно; текст — для человека.</summary>
public sealed class LicenseOnlineException(string message, int? statusCode = null, Exception? innerException = null)
    : Exception(message, innerException)
{
    /// <summary>Код HTTP ответа; null — ответа не было.</summary>
    public int? StatusCode { get; } = statusCode;
}
