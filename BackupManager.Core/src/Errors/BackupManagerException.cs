using BackupManager.Core.Model;

namespace BackupManager.Core.Errors;

/// <summary>
/// Ошибка программы: текст для пользователя, подробности для журнала и категория.
/// Повтор имеет смысл, пока не сказано обратное (<see cref="IsRetryable"/>).
/// </summary>
public class BackupManagerException : Exception
{
    public BackupManagerException(ErrorCategory category, string userMessage, string technicalDetails, Exception? innerException = null)
        : base(userMessage, innerException)
    {
        Category = category;
        UserMessage = userMessage;
        TechnicalDetails = technicalDetails;
    }

    public ErrorCategory Category { get; }

    public string UserMessage { get; }

    public string TechnicalDetails { get; }

    /// <summary>Ошибки настройки, отмену и отказ лицензии повтором не исправить.</summary>
    public virtual bool IsRetryable => Category is not (ErrorCategory.Configuration or ErrorCategory.Cancelled or ErrorCategory.LicenseRequired);
}
