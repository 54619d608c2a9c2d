/*
 * Carries a client's download request; every property is a nullable string, so any of them may be
 * absent.
 */
namespace PaymentService.Contracts.Downloads;

public sealed class ClientDownloadRequest
{
    public string? ProductCode { get; set; }

    public string? ChannelId { get; set; }

    public string? ChannelCode { get; set; }

    public string? SoftwareId { get; set; }

    public string? QhclickId { get; set; }

    public string? PageUrl { get; set; }
}
