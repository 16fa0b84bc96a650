/*
 * Tracks copy and restore operations running in the background, keyed by id, so the window can
 * list and cancel them. Start registers an Operation and runs the delegate on the thread pool.
 * When the delegate ends, whether normally, by cancellation or with an error, the operation is
 * removed and its cancellation source disposed. The delegate updates the state through
 * Operation.Report and Snapshot reads it. CancelAllAsync cancels everything and waits up to a
 * minute.
 */
using System.Collections.Concurrent;
using BackupManager.Core.Ipc;
using Microsoft.Extensions.Logging;

namespace BackupManager.Service;

/// <summary>
/// Идущие копирования и восстановления: что показывать в «Активных операциях» и что отменять.
/// Операция живёт, пока идёт её фоновая задача.
/// </summary>
public sealed class OperationRegistry(TimeProvider timeProvider, ILogger<OperationRegistry> logger)
{
    private readonly ConcurrentDictionary<Guid, Operation> _operations = new();

    /// <summary>Запускает операцию в фоне; <paramref name="run"/> сообщает ход через <see cref="Operation.Report"/>.</summary>
    public void Start(Guid operationId, ActiveOperationKind kind, string title, Func<Operation, CancellationToken, Task> run)
    {
        var operation = new Operation(operationId, kind, title, timeProvider);
        // Indexer assignment, so a repeated id replaces the earlier entry instead of throwing.
        _operations[operationId] = operation;
        // The operation is registered before its task starts, so Snapshot and Cancel can find it
        // at once.
        operation.Task = Task.Run(async () =>
        {
            try
            {
                await run(operation, operation.Cancellation.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is only logged, and the catch below logs any other error, so the
                // task never faults and awaiting it in CancelAllAsync does not throw.
                logger.LogInformation("Операция «{Title}» отменена", title);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Операция «{Title}» завершилась ошибкой", title);
            }
            finally
            {
                // The entry is removed before the source is disposed. If Cancel still meets a
                // disposed source, its catch handles that case.
                _operations.TryRemove(operationId, out _);
                operation.Cancellation.Dispose();
            }
        });
    }

    public IReadOnlyList<ActiveOperationInfo> Snapshot() => _operations.Values.Select(o => o.Info).ToList();

    /// <summary>false — операция уже закончилась.</summary>
    public bool Cancel(Guid operationId)
    {
        // Unknown or already finished ids return false.
        if (!_operations.TryGetValue(operationId, out var operation))
            return false;
        try
        {
            operation.Cancellation.Cancel();
            return true;
        }
        catch (ObjectDisposedException)
        {
            // The operation finished and disposed its source between the lookup and the cancel.
            return false;
        }
    }

    /// <summary>Остановка службы: отменяет всё и ждёт, пока движки запишут итог и уберут за собой.</summary>
    public async Task CancelAllAsync()
    {
        // The values are copied first, because finished operations remove themselves from the
        // dictionary while this runs.
        var running = _operations.Values.ToList();
        foreach (var operation in running)
            Cancel(operation.Id);
        try
        {
            // WaitAsync gives up after 60 seconds. Only the wait ends; unfinished operations keep
            // running.
            await Task.WhenAll(running.Select(o => o.Task)).WaitAsync(TimeSpan.FromSeconds(60));
        }
        catch (TimeoutException)
        {
            logger.LogWarning("Не все операции завершились за минуту после отмены");
        }
    }

    /// <summary>Одна операция и её последнее известное состояние.</summary>
    public sealed class Operation(Guid id, ActiveOperationKind kind, string title, TimeProvider timeProvider)
    {
        private readonly List<string> _steps = [];
        private readonly object _gate = new();
        /// <summary>
        /// Starts in the phase "Подготовка" with no steps until the first Report.
        /// </summary>
        private ActiveOperationInfo _info = new() { OperationId = id, Kind = kind, Title = title, PhaseText = "Подготовка" };

        public Guid Id { get; } = id;
        public CancellationTokenSource Cancellation { get; } = new();
        public Task Task { get; set; } = Task.CompletedTask;

        public ActiveOperationInfo Info { get { lock (_gate) return _info; } }

        /// <summary>Новое состояние; смена этапа записывается в журнал этапов со временем.</summary>
        public void Report(ActiveOperationInfo info)
        {
            lock (_gate)
            {
                // A step line is added when the phase text changes, and on the very first report.
                // For example, phases A, A, B give two steps, such as "12:00:01 A" and "12:00:05
                // B".
                if (info.PhaseText != _info.PhaseText || _steps.Count == 0)
                    _steps.Add($"{timeProvider.GetLocalNow():HH:mm:ss} {info.PhaseText}");
                // Id, kind and title always come from the operation, whatever the caller sent.
                // Steps is a copy, so a published Info never changes afterwards.
                _info = info with { OperationId = Id, Kind = kind, Title = title, Steps = _steps.ToList() };
            }
        }
    }
}
