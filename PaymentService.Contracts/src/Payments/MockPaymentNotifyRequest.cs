/*
 * Simulates a payment notification for an order; MockStatus defaults to "Success".
 */
namespace PaymentService.Contracts.Payments;

public sealed class MockPaymentNotifyRequest
{
    public string OrderNo { get; set; } = string.Empty;
    public string PayChannel { get; set; } = string.Empty;
    public string? ChannelTradeNo { get; set; }
    /// <summary>
    /// Nullable, so a notification can omit the amount, like the trade number and body.
    /// </summary>
    public decimal? Amount { get; set; }
    public string MockStatus { get; set; } = "Success";
    public string? NotifyBody { get; set; }
}
