namespace BackupManager.Application.Resilience;

/// <summary>
/// Сведения о неудачной попытке. Передаются в колбэк перед ожиданием следующей попытки:
/// номер попытки, их предел, задержка до следующей, ошибка и её категория.
/// </summary>
public sealed record RetryAttemptInfo(
    int AttemptNumber,
    int MaxAttempts,
    TimeSpan Delay,
    Exception Exception,
    Core.Model.ErrorCategory Category);
