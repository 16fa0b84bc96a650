using BackupManager.Core.Errors;

namespace BackupManager.Core.Security;

/// <summary>Идентификаторы секретов: служебные секреты программы не отдаются как пароли.</summary>
public static class SecretIds
{
    /// <summary>Префикс служебных секретов (ключ компьютера для центра отчётов и т. п.).</summary>
    private const string InternalPrefix = "reporting.";

    private static bool IsInternal(string secretId) => secretId.Trim().StartsWith(InternalPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>Отказ, когда секрет не указан или служебный; <paramref name="what"/> — чей это пароль.</summary>
    public static void EnsureNotInternal(string? secretId, string what)
    {
        if (string.IsNullOrWhiteSpace(secretId))
            throw new ConfigurationException($"{what}: пароль не указан.", "Пустой идентификатор секрета.");
        if (IsInternal(secretId))
            throw new ConfigurationException($"{what}: служебный секрет программы нельзя использовать как пароль.",
                $"Секрет «{secretId}» зарезервирован программой.");
    }
}
