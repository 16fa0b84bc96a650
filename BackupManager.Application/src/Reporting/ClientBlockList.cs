namespace BackupManager.Application.Reporting;

/// <summary>
/// Список отключённых клиентов и машин, который публикует центр отчётов (<c>blocked.json</c>).
/// Подписан сертификатом центра; раздел машин подписан отдельно.
/// </summary>
public sealed record ClientBlockList
{
    /// <summary>Номер версии списка: более старый не принимается.</summary>
    public long Serial { get; init; }
    public IReadOnlyList<BlockedClient> Clients { get; init; } = [];
    public IReadOnlyList<BlockedMachine> Machines { get; init; } = [];

    /// <summary>Подпись номера и клиентов (Base64).</summary>
    public string? Signature { get; init; }
    /// <summary>Подпись номера и машин (Base64).</summary>
    public string? MachineSignature { get; init; }

    /// <summary>Запрет клиента по имени, без учёта регистра и крайних пробелов.</summary>
    public BlockedClient? Find(string? clientName)
    {
        var name = clientName?.Trim();
        return string.IsNullOrEmpty(name)
            ? null
            : Clients.FirstOrDefault(c => string.Equals(c.ClientName.Trim(), name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Запрет машины. Запись с меткой ключа действует только на машину с тем же ключом;
    /// без метки — по имени машины.
    /// </summary>
    public BlockedMachine? FindMachine(string machineName, string? keyTag)
        => Machines.FirstOrDefault(m =>
            string.Equals(m.MachineName.Trim(), machineName.Trim(), StringComparison.OrdinalIgnoreCase)
            && (string.IsNullOrEmpty(m.KeyTag) || string.Equals(m.KeyTag, keyTag, StringComparison.OrdinalIgnoreCase)));
}
