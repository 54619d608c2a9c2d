/*
 * Settings that PaymentServiceClient reads to sign requests, fill request defaults and open
 * sessions; a blank AppSecret with AutoInitializeSession set switches signing to short-lived
 * session credentials.
 */
namespace PaymentClient.CSharp;

public sealed class PaymentClientCredentials
{
    public string AppCode { get; set; } = string.Empty;

    public string AppSecret { get; set; } = string.Empty;

    public string ProductCode { get; set; } = string.Empty;

    public string? ChannelCode { get; set; }

    public string? InstallId { get; set; }

    public string? DeviceId { get; set; }

    public string? MachineCode { get; set; }

    public string? ClientVersion { get; set; }

    public bool AutoInitializeSession { get; set; } = true;

    public bool EnablePayloadEncryption { get; set; } = true;
}
