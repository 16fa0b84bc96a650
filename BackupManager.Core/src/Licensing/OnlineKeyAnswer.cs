namespace BackupManager.Core.Licensing;

/// <summary>Ответ сервиса лицензий о ключе: ключ, ссылка подтверждения пробного ключа или пояснение.</summary>
public sealed record OnlineKeyAnswer
{
    public string? Key { get; init; }
    public string? ConfirmUrl { get; init; }
    public string? Message { get; init; }
}
