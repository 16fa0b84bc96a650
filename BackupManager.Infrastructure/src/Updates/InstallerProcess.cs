using System.Diagnostics;
using BackupManager.Core.Updates;

namespace BackupManager.Infrastructure.Updates;

/// <summary>Запущенный установщик: номер процесса и ожидание его кода выхода.</summary>
public sealed class InstallerProcess(Process process) : IInstallerProcess
{
    /// <inheritdoc />
    public int Id => process.Id;

    /// <inheritdoc />
    public async Task<int> WaitForExitAsync(CancellationToken cancellationToken)
    {
        await process.WaitForExitAsync(cancellationToken);
        return process.ExitCode;
    }

    public void Dispose() => process.Dispose();
}
