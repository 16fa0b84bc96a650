using BackupManager.Core.Ipc;

namespace BackupManager.Infrastructure.Ipc;

/// <summary>
/// Состояние привилегии администратора в сессии оснастки. Два пути: запуск от Windows-администратора
/// или ввод пароля администратора, открывающий полный режим на ограниченный срок.
/// </summary>
public sealed class AdminSession
{
    /// <summary>Сколько живёт режим после входа или последнего продления.</summary>
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Once true, every password state is ignored and End has no effect.
    /// </summary>
    private readonly Lazy<bool> _windowsAdministrator;
    private readonly TimeProvider _timeProvider;
    private readonly object _gate = new();
    private DateTimeOffset? _unlockedUntil;

    public AdminSession(Func<bool> isWindowsAdministrator, TimeProvider timeProvider)
    {
        // Право ОС вычисляется ровно один раз: оно не меняется в процессе.
        _windowsAdministrator = new Lazy<bool>(isWindowsAdministrator, LazyThreadSafetyMode.ExecutionAndPublication);
        _timeProvider = timeProvider;
    }

    /// <summary>Кем сессия подтверждена сейчас. Срок не сдвигает.</summary>
    public AccessInfo Current
    {
        get
        {
            if (_windowsAdministrator.Value)
                return new AccessInfo { IsAdministrator = true, Source = AccessSource.WindowsAdministrator };

            lock (_gate)
            {
                var now = _timeProvider.GetUtcNow();
                // The expiry is strict: at exactly the expiry moment the mode is already closed.
                return _unlockedUntil is { } expires && expires > now
                    ? new AccessInfo
                    {
                        IsAdministrator = true,
                        Source = AccessSource.AdminPassword,
                        ExpiresAtUtc = expires,
                    }
                    : new AccessInfo();
            }
        }
    }

    /// <summary>Открыта ли полная видимость сейчас.</summary>
    public bool IsAdministrator => Current.IsAdministrator;

    /// <summary>Верный пароль администратора: полный режим на полчаса от этого момента.</summary>
    public void Unlock()
    {
        lock (_gate)
            _unlockedUntil = _timeProvider.GetUtcNow() + IdleTimeout;
    }

    /// <summary>Продлевает ещё не истёкший режим на полный срок от текущего момента.</summary>
    public void Touch()
    {
        lock (_gate)
        {
            var now = _timeProvider.GetUtcNow();
            // An expired mode is not revived; only Unlock can open it again.
            if (_unlockedUntil is { } expires && expires > now)
                _unlockedUntil = now + IdleTimeout;
        }
    }

    /// <summary>Сворачивает режим администратора.</summary>
    public void End()
    {
        // Clearing the time is enough; Current and Touch both treat null as locked.
        lock (_gate) _unlockedUntil = null;
    }
}
