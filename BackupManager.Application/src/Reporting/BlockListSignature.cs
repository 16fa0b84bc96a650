/*
 * Verifies a block list against the hub certificate in two independent halves. Each half is
 * re-serialized with BackupJson after blanking both signatures and the other half, then checked by
 * HubSignature. A missing, blank or non-Base64 signature gives false instead of throwing.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using BackupManager.Application.Serialization;

namespace BackupManager.Application.Reporting;

/// <summary>
/// Проверка подписей списка отключённых клиентов сертификатом центра.
/// Подписывается JSON (<see cref="BackupJson"/>) списка без подписей: для клиентов — без машин,
/// для машин — без клиентов.
/// </summary>
public static class BlockListSignature
{
    public static bool Verify(ClientBlockList list, X509Certificate2 authority)
        => VerifyPayload(list with { Machines = [], Signature = null, MachineSignature = null }, list.Signature, authority);

    public static bool VerifyMachines(ClientBlockList list, X509Certificate2 authority)
        => VerifyPayload(list with { Clients = [], Signature = null, MachineSignature = null }, list.MachineSignature, authority);

    private static bool VerifyPayload(ClientBlockList payload, string? signature, X509Certificate2 authority)
    {
        if (string.IsNullOrWhiteSpace(signature))
            return false;
        byte[] signatureBytes;
        try
        {
            signatureBytes = Convert.FromBase64String(signature);
        }
        catch (FormatException)
        {
            return false;
        }

        // The check is byte-exact: any change to the BackupJson options or to ClientBlockList's
        // properties alters the serialized payload and makes existing signatures fail.
        return HubSignature.Verify(Encoding.UTF8.GetBytes(BackupJson.Serialize(payload)), signatureBytes, authority);
    }
}
