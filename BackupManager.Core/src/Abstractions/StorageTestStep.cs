namespace BackupManager.Core.Abstractions;

/// <summary>Шаг проверки хранилища: название, итог и подробности.</summary>
public sealed record StorageTestStep(string Name, bool Success, string Details);
