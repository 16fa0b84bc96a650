namespace BackupManager.Core.Licensing;

/// <summary>Номер оборудования: «board-uuid», «board-serial», «disk-serial», «cpu-id»; Value = null — не прочитан.</summary>
public sealed record HardwareFact(string Name, string? Value);
