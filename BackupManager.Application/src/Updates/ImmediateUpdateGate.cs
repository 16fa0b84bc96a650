/*
 * Update gate that never waits: entry completes at once with a handle whose disposal releases
 * nothing.
 */
using BackupManager.Core.Abstractions;

namespace BackupManager.Application.Updates;

/// <summary>
/// Не ждёт ничего: обновление ставят немедленно.
/// </summary>
public sealed class ImmediateUpdateGate : IUpdateGate
{
    /// <summary>
    /// Never calls the waiting callback or checks the cancellation token.
    /// </summary>
    public Task<IDisposable> EnterAsync(Action<string> waiting, CancellationToken cancellationToken) =>
        Task.FromResult<IDisposable>(new Nothing());

    private sealed class Nothing : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
