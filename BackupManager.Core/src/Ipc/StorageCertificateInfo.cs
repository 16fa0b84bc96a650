/*
 * Describes what a storage server presented, either a TLS certificate or an SSH key, so the window
 * can show it.
 */
namespace BackupManager.Core.Ipc;

/// <summary>Сертификат TLS или ключ SSH, предъявленный сервером хранилища.</summary>
public sealed record StorageCertificateInfo
{
    public string Thumbprint { get; init; } = string.Empty;
    public string Subject { get; init; } = string.Empty;
    public string? Issuer { get; init; }
    public DateTimeOffset ValidFromUtc { get; init; }
    public DateTimeOffset ValidToUtc { get; init; }
    /// <summary>
    /// True when the certificate is signed by its own subject.
    /// </summary>
    public bool SelfSigned { get; init; }
}
