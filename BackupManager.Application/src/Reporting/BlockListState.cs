using BackupManager.Core.Model;

namespace BackupManager.Application.Reporting;

/// <summary>
/// Последний принятый список отключённых клиентов.
///
/// Хранится на диске, чтобы запрет действовал и тогда, когда хранилище отчётов
/// недоступно или файла списка на нём нет.
/// </summary>
public sealed record BlockListState
{
    /// <summary>Сам принятый список.</summary>
    public required ClientBlockList List { get; init; }

    /// <summary>
    /// Когда список был принят этим компьютером.
    ///
    /// Берётся по часам этого компьютера, а не из файла списка.
    /// </summary>
    public required System.DateTimeOffset AcceptedAtUtc { get; init; }

    /// <summary>С какого хранилища отчётов получен список. Для диагностики.</summary>
    public string? StorageHost { get; init; }
}
