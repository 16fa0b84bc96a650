namespace BackupManager.Core.Licensing;

/// <summary>Ответ сервиса лицензий на отметку центра.</summary>
public sealed record HubCheckinAnswer;
