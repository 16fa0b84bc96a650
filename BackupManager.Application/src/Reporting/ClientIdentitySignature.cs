using System.Security.Cryptography;
using System.Text;
using BackupManager.Application.Serialization;

namespace BackupManager.Application.Reporting;

/// <summary>
/// Подписи машины (RSA, SHA-256, PKCS#1): подписывается JSON (<see cref="BackupJson"/>) записи
/// без подписей, с открытым ключом внутри, чтобы центр проверил её по паспорту машины.
/// </summary>
public static class ClientIdentitySignature
{
    /// <summary>Подпись отчёта без списка заданий: список подписывается отдельно.</summary>
    public static BackupReport SignReport(BackupReport report, RSA key)
    {
        var signed = report with { PublicKey = PublicKeyOf(key), Signature = null, JobsSignature = null };
        return signed with { Signature = Sign(signed with { Jobs = null }, key) };
    }

    /// <summary>Подпись списка заданий отчёта; без списка подписи нет.</summary>
    public static BackupReport SignJobs(BackupReport report, RSA key)
        => report with { JobsSignature = report.Jobs is null ? null : Sign(report.Jobs, key) };

    public static StorageUsageReport SignStorageUsage(StorageUsageReport usage, RSA key)
    {
        var signed = usage with { PublicKey = PublicKeyOf(key), Signature = null };
        return signed with { Signature = Sign(signed, key) };
    }

    public static ClientIdentityRequest SignRequest(ClientIdentityRequest request, RSA key)
    {
        var signed = request with { PublicKey = PublicKeyOf(key), Signature = null };
        return signed with { Signature = Sign(signed, key) };
    }

    internal static string Sign(byte[] data, RSA key)
        => Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

    private static string Sign<T>(T value, RSA key) => Sign(Encoding.UTF8.GetBytes(BackupJson.Serialize(value)), key);

    internal static string PublicKeyOf(RSA key) => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
}
