namespace VCRedistFix.Services;

/// <summary>
/// Payment and licence server settings, read from the Payment section of appsettings.json.
/// A blank AppSecret makes the client use short-lived session credentials.
/// </summary>
public sealed class PaymentClientSettings
{
    public string BaseUrl { get; set; } = string.Empty;

    public string AppCode { get; set; } = string.Empty;

    public string AppSecret { get; set; } = string.Empty;

    public string ProductCode { get; set; } = string.Empty;

    public string SkuCode { get; set; } = string.Empty;

    public string ProductName { get; set; } = string.Empty;

    public string SkuName { get; set; } = string.Empty;

    /// <summary>
    /// "WECHAT_NATIVE" or "ALIPAY_QR"; anything else means WeChat.
    /// </summary>
    public string? PreferredChannel { get; set; }

    public string? ChannelCode { get; set; }

    public string? ClientVersion { get; set; }
}
