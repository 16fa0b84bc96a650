namespace BackupManager.Core.Abstractions;

/// <summary>Информационная база 1С из списка баз пользователя.</summary>
public sealed record OneCBaseInfo(string Name, string Connection, string ListedBy);
