namespace BackupManager.Core.Updates;

/// <summary>Запущенный установщик.</summary>
public interface IInstallerProcess : IDisposable
{
    int Id { get; }

    /// <summary>Код выхода установщика.</summary>
    Task<int> WaitForExitAsync(CancellationToken cancellationToken);
}
