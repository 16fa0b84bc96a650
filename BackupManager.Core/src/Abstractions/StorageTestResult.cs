/*
 * The outcome of IStorageProvider.TestConnectionAsync, with per-step results and an optional error
 * category.
 */
using BackupManager.Core.Model;

namespace BackupManager.Core.Abstractions;

public sealed record StorageTestResult
{
    public bool Success { get; init; }

    public IReadOnlyList<StorageTestStep> Steps { get; init; } = [];

    public string Summary { get; init; } = string.Empty;

    public ErrorCategory? ErrorCategory { get; init; }
}
