namespace BackupManager.UI.Services;

/// <summary>Вид сообщения: значок и его цвет.</summary>
public enum MessageWindowKind
{
    Information,
    Warning,
    Error,
    Question
}
