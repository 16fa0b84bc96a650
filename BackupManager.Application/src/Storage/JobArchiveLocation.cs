namespace BackupManager.Application.Storage;

/// <summary>Папка, где могут лежать архивы задания.</summary>
public sealed record JobArchiveLocation(string Directory, JobArchiveOrigin Origin);
