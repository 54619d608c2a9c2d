/*
 * Holds what a downloader bootstrap returns: a token with its expiry, product and channel codes,
 * software name and target URL.
 */
using System;

namespace PaymentService.Contracts.Downloads;

public sealed class DownloaderBootstrapResult
{
    public string Token { get; set; } = string.Empty;

    public string ProductCode { get; set; } = string.Empty;

    public string ChannelCode { get; set; } = string.Empty;

    /// <summary>
    /// A DateTime rather than the DateTimeOffset used elsewhere, so this expiry carries no UTC
    /// offset.
    /// </summary>
    public DateTime TokenExpiresAt { get; set; }

    public string SoftwareName { get; set; } = string.Empty;

    public string TargetUrl { get; set; } = string.Empty;

    /// <summary>
    /// These optional values stay null when unset, while the strings above default to empty.
    /// </summary>
    public string? SoftwareId { get; set; }

    public string? SourceUserId { get; set; }

    public string? QhclickId { get; set; }

    public string? PageUrl { get; set; }
}
