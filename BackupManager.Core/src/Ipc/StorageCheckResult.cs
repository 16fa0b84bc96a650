namespace BackupManager.Core.Ipc;

/// <summary>Итог проверки хранилища или копии: вывод и шаги строками.</summary>
public sealed record StorageCheckResult
{
    public bool Success { get; init; }
    public string Summary { get; init; } = string.Empty;
    public IReadOnlyList<string> Steps { get; init; } = [];
}
