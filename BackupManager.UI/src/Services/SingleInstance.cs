namespace BackupManager.UI.Services;

/// <summary>
/// Одна копия окна на сеанс пользователя: именованный мьютекс держит первая копия,
/// вторая через именованное событие просит её показать окно.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private const string MutexName = @"Local\BackupManager.UI";
    private const string ShowEventName = @"Local\BackupManager.UI.Show";

    private readonly Mutex _mutex;
    private readonly EventWaitHandle _showEvent;
    private RegisteredWaitHandle? _registration;

    private SingleInstance(Mutex mutex)
    {
        _mutex = mutex;
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
    }

    /// <summary><c>null</c> — окно уже открыто другой копией.</summary>
    public static SingleInstance? TryAcquire()
    {
        var mutex = new Mutex(true, MutexName, out var createdNew);
        if (createdNew) return new SingleInstance(mutex);
        mutex.Dispose();
        return null;
    }

    /// <summary>Просит работающую копию показать окно.</summary>
    public static void RequestShow()
    {
        if (EventWaitHandle.TryOpenExisting(ShowEventName, out var showEvent))
        {
            using (showEvent) showEvent.Set();
        }
    }

    /// <summary>Вызывает <paramref name="onShow"/> на каждую просьбу; вызов приходит не из потока окна.</summary>
    public void ListenForShowRequests(Action onShow)
        => _registration = ThreadPool.RegisterWaitForSingleObject(_showEvent, (_, _) => onShow(), null, Timeout.Infinite, false);

    public void Dispose()
    {
        _registration?.Unregister(null);
        _showEvent.Dispose();
        _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}
