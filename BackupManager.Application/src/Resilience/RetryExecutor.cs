/*
 * Runs an asynchronous operation and retries it after failures, passing the action its attempt
 * number, starting at 1. Cancellation is rethrown at once. Any other exception ends the loop if it
 * is non-retryable or the attempt limit is reached; otherwise it is logged, reported to the
 * callback, and followed by a wait taken from the settings.
 */
using BackupManager.Core.Errors;
using BackupManager.Core.Model;
using Microsoft.Extensions.Logging;

namespace BackupManager.Application.Resilience;

/// <summary>
/// Выполняет операцию с повторами по <see cref="RetrySettings"/>.
/// </summary>
public sealed class RetryExecutor
{
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<RetryExecutor> _logger;

    public RetryExecutor(TimeProvider timeProvider, ILogger<RetryExecutor> logger)
    {
        _timeProvider = timeProvider;
        _logger = logger;
    }

    public async Task<T> ExecuteAsync<T>(
        RetrySettings settings,
        string operationName,
        Func<int, CancellationToken, Task<T>> action,
        Action<RetryAttemptInfo>? onRetry,
        CancellationToken cancellationToken)
    {
        // A limit of zero or less still gives one attempt. With MaxAttempts 3, attempts 1, 2 and 3
        // run, and the third failure is rethrown.
        var maxAttempts = Math.Max(1, settings.MaxAttempts);
        var attempt = 1;

        while (true)
        {
            // Checked before every attempt, so a cancellation that arrives between attempts stops
            // the loop before the action is called again.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                return await action(attempt, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is caught ahead of the general handler, so it is never classified,
                // logged as a failure or retried.
                throw;
            }
            catch (Exception ex)
            {
                var category = Classify(ex);

                // Only a BackupManagerException can refuse a retry, through its IsRetryable flag.
                // Every other exception type is treated as retryable.
                if (!IsRetryable(ex))
                {
                    _logger.LogError(ex,
                        "Операция «{Operation}»: повтор не имеет смысла (категория {Category}), попытка {Attempt} из {MaxAttempts}",
                        operationName, category, attempt, maxAttempts);
                    throw;
                }

                if (attempt >= maxAttempts)
                {
                    _logger.LogError(ex,
                        "Операция «{Operation}»: исчерпаны все {MaxAttempts} попыток",
                        operationName, maxAttempts);
                    throw;
                }

                var delay = GetDelay(settings, attempt);
                _logger.LogWarning(ex,
                    "Операция «{Operation}»: попытка {Attempt} из {MaxAttempts} не удалась ({Category}), следующая через {Delay}",
                    operationName, attempt, maxAttempts, category, delay);

                // The callback gets the number of the attempt that failed and runs before the
                // wait. It runs inside the catch block, so any exception it throws leaves the
                // loop.
                onRetry?.Invoke(new RetryAttemptInfo(attempt, maxAttempts, delay, ex, category));

                if (delay > TimeSpan.Zero)
                {
                    // The wait uses the injected TimeProvider. Cancelling during the wait throws
                    // and ends the loop.
                    await Task.Delay(delay, _timeProvider, cancellationToken).ConfigureAwait(false);
                }
            }

            attempt++;
        }
    }

    public Task ExecuteAsync(
        RetrySettings settings,
        string operationName,
        Func<int, CancellationToken, Task> action,
        Action<RetryAttemptInfo>? onRetry,
        CancellationToken cancellationToken)
    {
        // The void overload wraps the action in the generic loop and discards the null result, so
        // both overloads retry the same way.
        return ExecuteAsync<object?>(settings, operationName, async (attempt, ct) =>
        {
            await action(attempt, ct).ConfigureAwait(false);
            return null;
        }, onRetry, cancellationToken);
    }

    private static TimeSpan GetDelay(RetrySettings settings, int attempt)
    {
        if (settings.Delays.Count == 0)
        {
            return TimeSpan.Zero;
        }

        // Once attempts pass the end of the list, the last delay is reused. With Delays [1s, 5s],
        // attempt 1 waits 1s, and attempt 2 and every later one wait 5s.
        var index = Math.Min(attempt - 1, settings.Delays.Count - 1);
        return settings.Delays[index];
    }

    private static bool IsRetryable(Exception ex)
        => ex is not BackupManagerException manager || manager.IsRetryable;

    /// <summary>
    /// The category is used only in log messages and RetryAttemptInfo. Whether to retry is decided
    /// by IsRetryable.
    /// </summary>
    private static ErrorCategory Classify(Exception ex) => ex switch
    {
        BackupManagerException manager => manager.Category,
        TimeoutException => ErrorCategory.Timeout,
        IOException => ErrorCategory.Input,
        UnauthorizedAccessException => ErrorCategory.Input,
        _ => ErrorCategory.Unknown,
    };
}
