/*
 * Asks to create an order for a product SKU through a pay channel; the three required codes
 * default to empty strings.
 */
namespace PaymentService.Contracts.Payments;

public sealed class CreateOrderRequest
{
    public string ProductCode { get; set; } = string.Empty;
    public string SkuCode { get; set; } = string.Empty;
    public string PayChannel { get; set; } = string.Empty;
    /// <summary>
    /// This and every property below are nullable, so source, device and buyer details can all be
    /// omitted.
    /// </summary>
    public string? ClientOrderNo { get; set; }
    public string? SourceChannelCode { get; set; }
    public string? SourceSoftwareId { get; set; }
    public string? SourceUserId { get; set; }
    public string? DeviceId { get; set; }
    public string? MachineCode { get; set; }
    public string? BuyerSubject { get; set; }
}
