namespace BackupManager.Core.Model;

/// <summary>Вход на сервер баз данных: по логину сервера или учётной записью Windows службы.</summary>
public enum DatabaseAuthentication
{
    SqlServer,
    Windows
}
