/*
 * The single entry point for publishing notification events asynchronously.
 */
using BackupManager.Core.Events;

namespace BackupManager.Core.Abstractions;

public interface INotificationDispatcher
{
    Task PublishAsync(NotificationEvent notificationEvent, CancellationToken cancellationToken);
}
