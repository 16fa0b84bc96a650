namespace BackupManager.Core.Abstractions;

/// <summary>Идущие восстановления; обновление ждёт их окончания и запрещает новые.</summary>
public interface IRestoreRegistry
{
    /// <summary>false и причина отказа, когда новые восстановления запрещены.</summary>
    bool TryStart(Guid restoreId, out string? refusal);

    void Complete(Guid restoreId);

    int RestoresInProgress { get; }

    /// <summary>Запрещает новые восстановления, пока результат не освобождён.</summary>
    IDisposable BlockNewRestores(string reason);
}
