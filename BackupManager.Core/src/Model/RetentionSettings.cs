namespace BackupManager.Core.Model;

/// <summary>Сколько копий хранить.</summary>
public sealed record RetentionSettings
{
    public int KeepLastCount { get; init; } = 7;
    /// <summary>Длина цепочки копий с изменениями до следующей полной.</summary>
    public int ChainLength { get; init; } = 7;
    /// <summary>Недокачанные загрузки старше этого удаляются.</summary>
    public TimeSpan StaleUploadAge { get; init; } = TimeSpan.FromDays(1);
}
