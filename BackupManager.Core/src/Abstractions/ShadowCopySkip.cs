namespace BackupManager.Core.Abstractions;

/// <summary>Источник, для которого теневой копии не будет, и причина.</summary>
public sealed record ShadowCopySkip(string Path, string Reason);
