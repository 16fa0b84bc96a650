namespace BackupManager.Application.Reporting;

/// <summary>Задание клиента в отчёте: центр видит весь список, включённые и отключённые.</summary>
public sealed record ReportedJob(Guid Id, string Name, bool Enabled);
