/*
 * Runs an executable without a shell or window and waits for it under a time limit, keeping a
 * timeout apart from the caller's cancellation.
 */
using BackupManager.Core.Abstractions;
using System.Diagnostics;

namespace BackupManager.Infrastructure.OneC;

/// <summary>Запуск внешних программ (конфигуратор 1С) с ограничением по времени.</summary>
public sealed class ProcessRunner : IProcessRunner
{
    public async Task<ProcessRunResult> RunAsync(string fileName, string arguments, TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var process = new Process { StartInfo = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, CreateNoWindow = true } };
        try
        {
            process.Start();
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            throw new OneCBackupException($"«{fileName}» не запустился: {ex.Message} (код {ex.NativeErrorCode}).", ex);
        }

        // The linked source fires on either the caller's token or the timeout.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        try
        {
            await process.WaitForExitAsync(timeoutSource.Token);
            return new ProcessRunResult(process.ExitCode, false);
        }
        catch (OperationCanceledException)
        {
            // The whole process tree is killed and awaited. Caller cancellation is then rethrown;
            // a timeout alone yields exit code -1 with TimedOut set.
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync(CancellationToken.None);
            if (cancellationToken.IsCancellationRequested) throw;
            return new ProcessRunResult(-1, true);
        }
    }
}
