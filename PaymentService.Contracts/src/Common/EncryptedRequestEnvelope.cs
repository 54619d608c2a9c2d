namespace PaymentService.Contracts.Common;

/// <summary>
/// AES-GCM sealed request body; Nonce and Timestamp equal the signed request headers.
/// </summary>
public sealed class EncryptedRequestEnvelope
{
    public string Version { get; set; } = string.Empty;
    public string Algorithm { get; set; } = string.Empty;
    public string Nonce { get; set; } = string.Empty;
    public long Timestamp { get; set; }
    public string Iv { get; set; } = string.Empty;
    public string CipherText { get; set; } = string.Empty;
    public string Tag { get; set; } = string.Empty;
}
