/*
 * Exercises JobLockManager leases. TryAcquire and AcquireAsync return null for a job that is
 * already held, and a lease frees its job on Dispose. AcquireAllAsync waits for running jobs and
 * then blocks every other acquisition until its own lease is released. The last test only checks
 * that disposing a lease after its manager does not throw.
 */
using BackupManager.Application.Jobs;

namespace BackupManager.Tests.Application;

/// <summary>Одно задание не выполняется дважды одновременно; восстановление занимает все места.</summary>
public sealed class JobLockManagerTests
{
    private readonly Guid _a = Guid.NewGuid();
    private readonly Guid _b = Guid.NewGuid();

    [Fact]
    public async Task Same_job_twice_is_refused_and_the_lease_frees_it()
    {
        using var locks = new JobLockManager(maxConcurrentJobs: 2);
        var lease = locks.TryAcquire(_a);

        Assert.NotNull(lease);
        Assert.Null(locks.TryAcquire(_a));
        // For a job that is already held, AcquireAsync returns null at once instead of waiting for
        // it to be freed.
        Assert.Null(await locks.AcquireAsync(_a, CancellationToken.None));
        using (locks.TryAcquire(_b))
            Assert.Equal(2, locks.RunningJobs.Count);

        lease!.Dispose();
        Assert.False(locks.IsRunning(_a));
        using var again = locks.TryAcquire(_a);
        Assert.NotNull(again);
    }

    [Fact]
    public async Task Acquire_all_waits_for_running_jobs_and_holds_every_slot()
    {
        using var locks = new JobLockManager(maxConcurrentJobs: 2);
        var running = locks.TryAcquire(_a)!;

        var all = locks.AcquireAllAsync(CancellationToken.None);
        // The short pause would let AcquireAllAsync complete if it ignored the running lease.
        await Task.Delay(50);
        Assert.False(all.IsCompleted);
        running.Dispose();
        var held = await all.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Null(locks.TryAcquire(_b));
        Assert.False(locks.IsRunning(_b));
        using var cancel = new CancellationTokenSource(50);
        // While all slots are held, a waiter for a single job ends only through its token, and the
        // cancelled job is not left marked as running.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => locks.AcquireAsync(_b, cancel.Token));
        Assert.False(locks.IsRunning(_b));

        // This waiter gets its lease once the all-slots lease is disposed.
        var waiting = locks.AcquireAsync(_b, CancellationToken.None);
        held.Dispose();
        using var lease = await waiting.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(_b, lease!.JobId);
    }

    [Fact]
    public void Lease_outliving_the_manager_disposes_quietly()
    {
        var locks = new JobLockManager();
        var lease = locks.TryAcquire(_a)!;
        locks.Dispose();
        lease.Dispose();
    }
}
