using BackupManager.Core.Abstractions;

namespace BackupManager.Application.Updates;

/// <summary>
/// Учёт идущих восстановлений для процедуры обновления.
/// </summary>
/// <remarks>
/// <para>
/// Восстановления учитываются по идентификатору, а не счётчиком, чтобы повторное завершение одного и того же восстановления не исказило учёт.
/// </para>
/// <para>
/// Пока взведена хотя бы одна блокировка из <see cref="BlockNewRestores"/>, новые восстановления не начинаются и получают текст последней блокировки
/// как причину отказа.
/// </para>
/// </remarks>
public sealed class RestoreRegistry : IRestoreRegistry
{
    private readonly object _lock = new();
    private readonly HashSet<Guid> _running = new();
    /// <summary>
    /// A list rather than a set, so two blocks with the same reason each hold the gate until each
    /// is released.
    /// </summary>
    private readonly List<string> _blocks = new();

    public bool TryStart(Guid restoreId, out string? refusal)
    {
        lock (_lock)
        {
            if (_blocks.Count > 0)
            {
                // The most recently added block supplies the refusal text.
                refusal = _blocks[^1];
                return false;
            }

            // Adding an id that is already running changes nothing, and Complete on an unknown id
            // is ignored, so repeated calls keep the count exact.
            _running.Add(restoreId);
            refusal = null;
            return true;
        }
    }

    public void Complete(Guid restoreId)
    {
        lock (_lock)
        {
            _running.Remove(restoreId);
        }
    }

    public int RestoresInProgress
    {
        get
        {
            lock (_lock)
            {
                return _running.Count;
            }
        }
    }

    public IDisposable BlockNewRestores(string reason)
    {
        lock (_lock)
        {
            _blocks.Add(reason);
        }

        return new Block(this, reason);
    }

    private sealed class Block : IDisposable
    {
        private readonly RestoreRegistry _owner;
        private readonly string _reason;

        // Повторный Dispose ничего не делает.
        private int _released;

        public Block(RestoreRegistry owner, string reason)
        {
            _owner = owner;
            _reason = reason;
        }

        public void Dispose()
        {
            // Interlocked makes concurrent or repeated Dispose calls remove the reason only once,
            // which matters because the reason list may hold duplicates.
            if (Interlocked.Exchange(ref _released, 1) == 1)
            {
                return;
            }

            lock (_owner._lock)
            {
                // List.Remove drops the first equal string, which is fine because entries with the
                // same reason are interchangeable.
                _owner._blocks.Remove(_reason);
            }
        }
    }
}
