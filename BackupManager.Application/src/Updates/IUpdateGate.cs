namespace BackupManager.Application.Updates;

/// <summary>Разрешение поставить обновление: ждёт, пока это безопасно, и держит его до освобождения.</summary>
public interface IUpdateGate
{
    /// <param name="waiting">Сообщает, чего ждёт установка, пока разрешения нет.</param>
    Task<IDisposable> EnterAsync(Action<string> waiting, CancellationToken cancellationToken);
}
