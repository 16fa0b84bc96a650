namespace BackupManager.Core.Abstractions;

public interface IProcessRunner
{
    /// <summary>Запускает программу и ждёт её не дольше <paramref name="timeout"/>.</summary>
    Task<ProcessRunResult> RunAsync(string fileName, string arguments, TimeSpan timeout, CancellationToken cancellationToken);
}
