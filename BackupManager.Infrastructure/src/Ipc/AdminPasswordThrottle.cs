namespace BackupManager.Infrastructure.Ipc;

/// <summary>
/// Ступенчатая задержка после неудачной проверки пароля администратора: каждая следующая неудача
/// подряд удваивает задержку до потолка, успешная проверка сбрасывает счётчик. Запирания нет.
/// </summary>
/// <remarks>
/// Состояние живёт, пока работает сервис.
/// </remarks>
public sealed class AdminPasswordThrottle
{
    /// <summary>Потолок задержки: дальше неудачи уже не наказывают сильнее.</summary>
    private static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(30);

    private readonly TimeProvider _timeProvider;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Changed only under _gate; Volatile gives Failures readers a current value without the lock.
    /// </summary>
    private int _failures;

    public AdminPasswordThrottle(TimeProvider timeProvider) => _timeProvider = timeProvider;

    /// <summary>Подряд неверных паролей с последнего успешного.</summary>
    public int Failures => Volatile.Read(ref _failures);

    /// <summary>Задержка перед ответом после столь многих неудач подряд — от 1 с до <see cref="MaxDelay"/>.</summary>
    public static TimeSpan DelayAfter(int failures)
    {
        if (failures <= 0)
            return TimeSpan.Zero;
        // Example: failures 1, 2, 3, 6 give 1, 2, 4 and 30 seconds, since 32 exceeds the 30-second
        // cap.
        return TimeSpan.FromSeconds(Math.Min(Math.Pow(2, failures - 1), MaxDelay.TotalSeconds));
    }

    /// <summary>
    /// Исполняет проверку пароля по одной за раз; неудачный ответ выдаётся не раньше текущей задержки.
    /// Параллельные проверки ускорили бы перебор, не трогая задержку.
    /// </summary>
    public async Task<bool> CheckAsync(Func<Task<bool>> check, CancellationToken cancellationToken)
    {
        // A waiting caller also waits out the previous failure's delay, so the delay applies to
        // guesses in a row, not to each caller alone.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (await check())
            {
                Volatile.Write(ref _failures, 0);
                return true;
            }

            // The counter rises before the delay, so cancelling during the delay still counts the
            // failure.
            await Task.Delay(DelayAfter(Interlocked.Increment(ref _failures)), _timeProvider, cancellationToken);
            return false;
        }
        finally
        {
            _gate.Release();
        }
    }
}
