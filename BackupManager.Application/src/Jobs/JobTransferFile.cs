namespace BackupManager.Application.Jobs;

/// <summary>Файл переноса заданий между установками.</summary>
public sealed record JobTransferFile
{
    /// <summary>Версия формата: 1 — простые задания, 2 — доп. хранилища и базы, 3 — теневые копии, 1С, пароль архива.</summary>
    public int Version { get; init; }
    public DateTimeOffset ExportedAtUtc { get; init; }
    public List<JobTransferEntry> Jobs { get; init; } = [];
}
