using System.Collections.Concurrent;

namespace BackupManager.Application.Jobs;

// Защита от параллельных запусков одного и того же задания и ограничение общей
// конкурентности всех заданий. Lock-файл (например, *.backupmanager.job.lock)
// ставит orchestrator — здесь только управление памятью процесса.
public sealed class JobLockManager : IDisposable
{
    /// <summary>
    /// Set of running job ids; the byte value is unused, only the key matters.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, byte> _runningJobs = new();
    private readonly SemaphoreSlim _globalLimit;
    private readonly int _maxConcurrentJobs;
    private bool _disposed;

    public JobLockManager(int maxConcurrentJobs = 1)
    {
        if (maxConcurrentJobs < 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maxConcurrentJobs),
                maxConcurrentJobs,
                "Число одновременных заданий должно быть не меньше 1.");
        }

        _globalLimit = new SemaphoreSlim(maxConcurrentJobs, maxConcurrentJobs);
        _maxConcurrentJobs = maxConcurrentJobs;
    }

    public bool IsRunning(Guid jobId) => _runningJobs.ContainsKey(jobId);

    public IReadOnlyCollection<Guid> RunningJobs => _runningJobs.Keys.ToList();

    // null — это же задание уже запущено, или достигнут лимит конкурентности:
    // отказ идёт в Skipped/AlreadyRunning без ожидания.
    public JobLease? TryAcquire(Guid jobId)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // The job is marked before a slot is taken, so a second call for the same id is refused
        // even while the first is still getting its slot.
        if (!_runningJobs.TryAdd(jobId, 0))
        {
            return null;
        }

        // Wait(0) never blocks; if no slot is free the mark is rolled back so the job does not
        // stay busy with no lease.
        if (!_globalLimit.Wait(0))
        {
            _runningJobs.TryRemove(jobId, out _);
            return null;
        }

        return new JobLease(this, jobId);
    }

    // Ожидание занимает слот и тоже отмечает задание: concurrent запуск того же
    // задания в этот момент всё равно отказывает. Используется восстановлением
    // орфанов, у которого нет права на пропуск.
    public async Task<JobLease?> AcquireAsync(Guid jobId, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (!_runningJobs.TryAdd(jobId, 0))
        {
            return null;
        }

        try
        {
            // On cancellation the mark is removed before rethrowing, otherwise the job would stay
            // running forever.
            await _globalLimit.WaitAsync(cancellationToken);
        }
        catch
        {
            _runningJobs.TryRemove(jobId, out _);
            throw;
        }

        return new JobLease(this, jobId);
    }

    // Восстановление стартует до главного цикла планировщика, заняв сразу все
    // слоты — так орфанированный файл не параллелится с запущенным планом ни в
    // одном из виртуальных хостов процесса.
    public async Task<IDisposable> AcquireAllAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        var taken = 0;
        try
        {
            // Takes slots one by one up to the full limit, blocking until every running job has
            // released its own.
            while (taken < _maxConcurrentJobs)
            {
                await _globalLimit.WaitAsync(cancellationToken);
                taken++;
            }
        }
        catch
        {
            // Returns only the slots already taken on failure; after Dispose the semaphore is gone
            // and Release would throw.
            if (taken > 0 && !_disposed)
            {
                _globalLimit.Release(taken);
            }

            throw;
        }

        return new AllSlotsLease(this, taken);
    }

    private void Release(Guid jobId)
    {
        // The slot is released only if this call actually removed the id, so the same id cannot
        // free a slot twice.
        if (_runningJobs.TryRemove(jobId, out _))
        {
            _globalLimit.Release();
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _globalLimit.Dispose();
    }

    private sealed class AllSlotsLease : IDisposable
    {
        private readonly JobLockManager _owner;
        private readonly int _slots;
        private int _released;

        public AllSlotsLease(JobLockManager owner, int slots)
        {
            _owner = owner;
            _slots = slots;
        }

        public void Dispose()
        {
            // Exchange makes a double Dispose release the slots just once, even across threads.
            if (Interlocked.Exchange(ref _released, 1) == 1 || _owner._disposed)
            {
                return;
            }

            _owner._globalLimit.Release(_slots);
        }
    }

    // Владелец слота — тот, кто владеет сеткой: orchestrator обязан обернуть выполнение
    // using-блоком, иначе задание навсегда остаётся «занятым».
    public sealed class JobLease : IDisposable
    {
        private readonly JobLockManager _owner;
        /// <summary>
        /// Not thread-safe: two Dispose calls at once can both pass this check, though Release
        /// still removes the id only once.
        /// </summary>
        private bool _released;

        internal JobLease(JobLockManager owner, Guid jobId)
        {
            _owner = owner;
            JobId = jobId;
        }

        public Guid JobId { get; }

        public void Dispose()
        {
            if (_released || _owner._disposed)
            {
                return;
            }

            _released = true;
            _owner.Release(JobId);
        }
    }
}
