/*
 * The outcome from IProcessRunner.RunAsync: the exit code and whether the timeout was hit.
 */
namespace BackupManager.Core.Abstractions;

public sealed record ProcessRunResult(int ExitCode, bool TimedOut);
