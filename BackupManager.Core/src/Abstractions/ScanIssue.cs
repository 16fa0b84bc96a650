namespace BackupManager.Core.Abstractions;

/// <summary>Пропущенный при обходе или чтении путь и причина.</summary>
public sealed record ScanIssue(string Path, ScanIssueKind Kind, string Details);
