using BackupManager.Core.Model;

namespace BackupManager.Core.Errors;

/// <summary>Неверная настройка задания или программы: повтор не поможет.</summary>
public sealed class ConfigurationException(string userMessage, string technicalDetails, Exception? innerException = null)
    : BackupManagerException(ErrorCategory.Configuration, userMessage, technicalDetails, innerException)
{
    public override bool IsRetryable => false;
}
