/*
 * Holds optional string values for a token and its expiry text, product and channel codes,
 * software id and name, a target URL, QhclickId and a page URL.
 */
namespace VCRedistFix.Models;

public sealed class BootstrapState
{
    public string? Token { get; set; }

    public string? TokenExpiresAt { get; set; }

    public string? ProductCode { get; set; }

    public string? ChannelCode { get; set; }

    public string? SoftwareId { get; set; }

    public string? SoftwareName { get; set; }

    public string? TargetUrl { get; set; }

    public string? QhclickId { get; set; }

    public string? PageUrl { get; set; }
}
