namespace BackupManager.Core.Abstractions;

/// <summary>Вход в общую папку Windows под учётной записью хранилища.</summary>
public interface INetworkShareConnector
{
    /// <summary>Подключение живёт до освобождения результата.</summary>
    Task<IAsyncDisposable> ConnectAsync(string shareRoot, string username, string password, CancellationToken cancellationToken);

    Task<IReadOnlyList<string>> ListSharesAsync(string server, CancellationToken cancellationToken);
}
