using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace BackupManager.Application.Performance;

/// <summary>
/// Временно понижает приоритет процесса на время фоновой операции и восстанавливает
/// его после её завершения. Этого достаточно, чтобы шифрование, сжатие и выгрузка
/// при обычном и повышенном параллелизме не конкурировали за процессор с остальными
/// программами: по умолчанию приоритет меняется только в Windows.
/// </summary>
public sealed class BackgroundPriority
{
    private readonly Action<ProcessPriorityClass> _apply;
    private readonly ILogger<BackgroundPriority> _logger;
    private readonly object _gate = new();
    /// <summary>
    /// Count of open scopes; priority is lowered on the first and restored when the last one
    /// closes, so overlapping operations share one lowering.
    /// </summary>
    private int _active;

    public BackgroundPriority(ILogger<BackgroundPriority> logger)
        : this(ApplyToCurrentProcess, logger)
    {
    }

    public BackgroundPriority(Action<ProcessPriorityClass> apply, ILogger<BackgroundPriority> logger)
    {
        _apply = apply;
        _logger = logger;
    }

    /// <summary>Возвращает область, в которой процесс работает с пониженным приоритетом.</summary>
    public IDisposable Enter(bool enabled)
    {
        if (!enabled)
            return EmptyScope.Instance;
        lock (_gate)
        {
            // The counter and the priority change both happen under the lock, so a concurrent
            // Enter and Leave can't leave the process at the wrong priority.
            if (_active++ == 0)
                Set(ProcessPriorityClass.BelowNormal);
        }
        return new Scope(this);
    }

    private void Leave()
    {
        lock (_gate)
            if (--_active == 0)
                Set(ProcessPriorityClass.Normal);
    }

    private void Set(ProcessPriorityClass priority)
    {
        // A failure leaves the counter unchanged, so a later Leave still tries to restore Normal.
        try { _apply(priority); }
        // На некоторых платформах смена приоритета недоступна: резервное копирование при этом
        // все равно выполняется, а понижение приоритета остается необязательной оптимизацией.
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception
            or InvalidOperationException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "Не удалось сменить приоритет службы на {Priority}: {Message}",
                priority, exception.Message);
        }
    }

    private static void ApplyToCurrentProcess(ProcessPriorityClass priority)
    {
        // On other platforms the call does nothing, so priority is only changed on Windows.
        if (!OperatingSystem.IsWindows())
            return;
        using var process = Process.GetCurrentProcess();
        process.PriorityClass = priority;
    }

    private sealed class Scope(BackgroundPriority owner) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // A double Dispose would otherwise drop the counter twice and restore Normal while
            // another scope is still open.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                owner.Leave();
        }
    }

    private sealed class EmptyScope : IDisposable
    {
        /// <summary>
        /// Shared instance: with lowering disabled, disposing changes nothing and the counter is
        /// never touched.
        /// </summary>
        public static readonly EmptyScope Instance = new();

        public void Dispose()
        {
        }
    }
}
