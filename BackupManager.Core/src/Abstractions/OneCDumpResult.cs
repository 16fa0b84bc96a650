namespace BackupManager.Core.Abstractions;

/// <summary>Выгрузка одной базы 1С в файл .dt.</summary>
public sealed record OneCDumpResult(string BaseName, string FileName, long SizeBytes);
