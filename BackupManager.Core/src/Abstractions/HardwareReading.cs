namespace BackupManager.Core.Abstractions;

/// <summary>Прочитанные номера; Complete = false — прочитаны не все, Problem — почему.</summary>
public sealed record HardwareReading(HardwareFacts Facts, bool Complete, string? Problem = null);
