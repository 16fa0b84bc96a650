namespace BackupManager.Core.Updates;

/// <summary>Откуда берутся манифест обновлений и установщик.</summary>
public interface IUpdateSource
{
    /// <exception cref="UpdateException">Манифест не получен.</exception>
    Task<string> GetManifestAsync(Uri address, CancellationToken cancellationToken);

    /// <summary>Скачивает не больше <paramref name="expectedBytes"/> байт.</summary>
    /// <exception cref="UpdateException">Установщик не скачан.</exception>
    Task DownloadAsync(Uri address, Stream destination, long expectedBytes, CancellationToken cancellationToken);
}
