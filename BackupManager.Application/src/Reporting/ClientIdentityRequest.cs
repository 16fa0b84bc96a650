/*
 * A machine's identity request, signed with its own key by ClientIdentitySignature.SignRequest.
 */
namespace BackupManager.Application.Reporting;

/// <summary>Заявка машины на паспорт: её ключ, подписанный им же.</summary>
public sealed record ClientIdentityRequest
{
    public string ClientName { get; init; } = string.Empty;
    public string MachineName { get; init; } = string.Empty;
    public string PublicKey { get; init; } = string.Empty;
    public DateTimeOffset CreatedAtUtc { get; init; }
    public string AppVersion { get; init; } = string.Empty;
    public string? Signature { get; init; }

    /// <summary>
    /// The name is {machine}_{keytag}_{UTC creation time as yyyyMMdd-HHmmss}.identity-request.json;
    /// PublicKey must be valid Base64, otherwise the decoding in KeyTag throws FormatException.
    /// </summary>
    public string BuildFileName()
        => ClientIdentity.FileNameFor(MachineName, PublicKey, $"_{CreatedAtUtc.UtcDateTime:yyyyMMdd-HHmmss}.identity-request.json");
}
