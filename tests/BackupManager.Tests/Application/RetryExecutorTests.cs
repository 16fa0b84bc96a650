/*
 * Drives RetryExecutor with a TimeProvider whose timers fire at once and record their requested
 * due times. This lets the waits between attempts be checked without real delays. The theory shows
 * which error categories end retrying after one attempt and which use every attempt.
 */
using BackupManager.Application.Resilience;
using BackupManager.Core.Errors;
using BackupManager.Core.Model;
using Microsoft.Extensions.Logging.Abstractions;

namespace BackupManager.Tests.Application;

/// <summary>Повторы операции: какие ошибки повторяются и сколько ждать между попытками.</summary>
public sealed class RetryExecutorTests
{
    private readonly InstantTime _time = new();
    private readonly RetryExecutor _retry;

    public RetryExecutorTests() => _retry = new RetryExecutor(_time, NullLogger<RetryExecutor>.Instance);

    [Fact]
    public async Task Retries_with_the_set_delays_until_success()
    {
        var retries = new List<int>();
        var settings = new RetrySettings { MaxAttempts = 4, Delays = [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(5)] };

        // Attempts 1 to 3 throw IOException and attempt 4 returns its own number; the callback
        // records each retry's attempt number.
        var result = await _retry.ExecuteAsync(settings, "отправка", (attempt, _) =>
            attempt < 4 ? throw new IOException("обрыв") : Task.FromResult(attempt), info => retries.Add(info.AttemptNumber), CancellationToken.None);

        Assert.Equal(4, result);
        Assert.Equal([1, 2, 3], retries);
        // There are three waits but only two delays, so the last delay repeats: 1 s, 5 s, 5 s.
        Assert.Equal([TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5)], _time.Waits);
    }

    /// <summary>
    /// Configuration and LicenseRequired errors stop after the first attempt; a Network error is
    /// tried all three times.
    /// </summary>
    [Theory]
    [InlineData(ErrorCategory.Configuration, 1)]
    [InlineData(ErrorCategory.LicenseRequired, 1)]
    [InlineData(ErrorCategory.Network, 3)]
    public async Task Gives_up_at_once_on_a_final_error_and_after_the_last_attempt_otherwise(ErrorCategory category, int attempts)
    {
        var made = 0;
        var error = new StorageException(category, "отказ", "подробности");

        var thrown = await Assert.ThrowsAsync<StorageException>(() => _retry.ExecuteAsync(
            new RetrySettings { MaxAttempts = 3, Delays = [] }, "отправка", (_, _) => { made++; throw error; }, null, CancellationToken.None));

        // The very same exception object is rethrown, not wrapped.
        Assert.Same(error, thrown);
        Assert.Equal(attempts, made);
    }

    /// <summary>Часы, у которых каждое ожидание проходит сразу; длительности запоминаются.</summary>
    private sealed class InstantTime : TimeProvider
    {
        public List<TimeSpan> Waits { get; } = [];

        public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period)
        {
            Waits.Add(dueTime);
            // The timer is created with zero due time so its callback fires immediately, while the
            // requested delay stays recorded in Waits.
            return base.CreateTimer(callback, state, TimeSpan.Zero, period);
        }
    }
}
