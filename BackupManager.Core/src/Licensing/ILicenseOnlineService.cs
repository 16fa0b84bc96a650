namespace BackupManager.Core.Licensing;

/// <summary>Сервис лицензий на сайте: пробный и оплаченный ключ по коду компьютера, отметка центра.</summary>
public interface ILicenseOnlineService
{
    /// <exception cref="LicenseOnlineException">Сервис не ответил или отказал.</exception>
    Task<OnlineKeyAnswer> RequestTrialAsync(SiteProduct product, string code, string appVersion, CancellationToken cancellationToken);

    /// <exception cref="LicenseOnlineException">Сервис не ответил или отказал.</exception>
    Task<OnlineKeyAnswer> FindPaidKeyAsync(SiteProduct product, string code, string appVersion, CancellationToken cancellationToken);
}
