using BackupManager.Application.Jobs;
using BackupManager.Core.Abstractions;

namespace BackupManager.Application.Updates;

/// <summary>
/// Ждёт окончания идущих копий и восстановлений и только тогда пропускает установку обновления.
/// </summary>
/// <remarks>
/// <para>
/// Сначала взводится блокировка новых восстановлений, затем берутся все замки заданий через <see cref="JobLockManager.AcquireAllAsync"/>,
/// после чего шлюз периодически проверяет, не осталось ли идущих восстановлений.
/// </para>
/// <para>
/// Возвращаемый объект держит и замки, и блокировку до своего освобождения.
/// </para>
/// </remarks>
public sealed class BackupIdleGate : IUpdateGate
{
    /// <summary>
    /// Текст отказа для новых восстановлений, пока взведена блокировка процедуры обновления.
    /// </summary>
    public const string RestoreRefusal =
        "Сейчас устанавливается обновление программы: служба скоро перезапустится новой версией. Запустите восстановление через несколько минут.";

    private static readonly TimeSpan RestorePoll = TimeSpan.FromSeconds(5);

    private readonly JobLockManager _locks;
    private readonly IRestoreRegistry _restores;
    private readonly TimeProvider _time;

    public BackupIdleGate(JobLockManager locks, IRestoreRegistry restores, TimeProvider time)
    {
        _locks = locks;
        _restores = restores;
        _time = time;
    }

    public async Task<IDisposable> EnterAsync(Action<string> waiting, CancellationToken cancellationToken)
    {
        // Блокировка — до первого ожидания: новые восстановления отказываются сразу, пока установка ждёт.
        var block = _restores.BlockNewRestores(RestoreRefusal);
        IDisposable? lease = null;

        try
        {
            // The count is only for the message and can already be stale; the real wait is
            // AcquireAllAsync.
            var running = _locks.RunningJobs.Count;
            if (running > 0)
            {
                waiting(running == 1
                    ? "Установка начнётся после окончания идущей копии."
                    : $"Установка начнётся после окончания идущих копий ({running}).");
            }

            // Берутся все замки заданий сразу.
            lease = await _locks.AcquireAllAsync(cancellationToken);

            // Restores are polled, not awaited, because the registry offers no completion signal;
            // the block guarantees the count can only fall.
            while (_restores.RestoresInProgress > 0)
            {
                waiting("Установка начнётся после окончания восстановления.");

                // Ожидание идёт по абстрактному времени: в тесте оно управляемо.
                await Task.Delay(RestorePoll, _time, cancellationToken);
            }
        }
        catch
        {
            // On cancellation or error everything taken so far is released, so a failed attempt
            // never leaves restores refused or job locks held.
            lease?.Dispose();
            block.Dispose();
            throw;
        }

        return new Both(lease, block);
    }

    /// <summary>
    /// Job locks are released before the restore block, so scheduled jobs can resume before new
    /// restores are allowed again.
    /// </summary>
    private sealed class Both(IDisposable first, IDisposable second) : IDisposable
    {
        public void Dispose()
        {
            first.Dispose();
            second.Dispose();
        }
    }
}
