/*
 * Signs a machine's jobs state with its RSA key and verifies hub jobs files against the hub
 * certificate. Both sides sign the exact UTF-8 bytes of a JSON string that is kept verbatim in the
 * file, not a re-serialized object.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace BackupManager.Application.Reporting;

/// <summary>Подписи файлов заданий: центр подписывает задания, машина — своё состояние.</summary>
public static class ManagedJobsSignature
{
    public static MachineJobsStateFile SignState(string payloadJson, RSA key) => new()
    {
        Payload = payloadJson,
        PublicKey = ClientIdentitySignature.PublicKeyOf(key),
        Signature = ClientIdentitySignature.Sign(Encoding.UTF8.GetBytes(payloadJson), key)
    };

    public static bool VerifyJobs(ManagedJobsFile file, X509Certificate2 authority)
    {
        if (string.IsNullOrWhiteSpace(file.Signature))
            return false;
        try
        {
            // A non-Base64 signature gives false through the FormatException catch.
            return HubSignature.Verify(Encoding.UTF8.GetBytes(file.Payload), Convert.FromBase64String(file.Signature), authority);
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
