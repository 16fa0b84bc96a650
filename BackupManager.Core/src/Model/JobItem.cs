namespace BackupManager.Core.Model;

/// <summary>Элемент задания со своим архивом: одна папка, база или база 1С.</summary>
public sealed record JobItem(string Name, BackupJob Job);
