namespace BackupManager.Core.Model;

public sealed record NotificationSettings
{
    /// <summary>Следить за просроченными заданиями.</summary>
    public bool WatchdogEnabled { get; init; } = true;
    /// <summary>Через сколько повторять напоминание о неустранённой проблеме.</summary>
    public TimeSpan ReminderInterval { get; init; } = TimeSpan.FromHours(24);
}
