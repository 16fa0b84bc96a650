namespace BackupManager.Core.Abstractions;

/// <summary>Выгрузка 1С не удалась; текст — для пользователя.</summary>
public sealed class OneCBackupException : Exception
{
    public OneCBackupException(string message) : base(message)
    {
    }

    public OneCBackupException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
