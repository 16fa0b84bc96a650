namespace BackupManager.Core.Model;

/// <summary>Выгрузка баз 1С в .dt.</summary>
public sealed record OneCSource
{
    public IReadOnlyList<OneCBase> Bases { get; init; } = [];
    /// <summary>Путь к 1cv8; null — самая новая установленная платформа.</summary>
    public string? PlatformPath { get; init; }
    /// <summary>Наибольшее время выгрузки одной базы.</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromHours(2);

    public string Describe() => "базы 1С " + string.Join(", ", Bases.Select(b => "«" + b.Name + "»"));
}
