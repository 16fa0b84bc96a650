namespace BackupManager.Core.Licensing;

/// <summary>Итог ввода ключа или проверки на сайте и лицензия после него.</summary>
public sealed record LicenseKeyResult
{
    public bool Accepted { get; init; }
    public string Message { get; init; } = string.Empty;
    public LicenseInfo License { get; init; } = new();
}
