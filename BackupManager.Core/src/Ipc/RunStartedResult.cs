namespace BackupManager.Core.Ipc;

/// <summary>Ответ на запуск копии или восстановления: запущено или причина отказа.</summary>
public sealed record RunStartedResult
{
    public bool Started { get; init; }
    /// <summary>Копии этого клиента запрещены центром отчётов.</summary>
    public bool ClientBlocked { get; init; }
    /// <summary>Лицензия не разрешает это задание.</summary>
    public bool LicenseRequired { get; init; }
    public string? Refusal { get; init; }
}
