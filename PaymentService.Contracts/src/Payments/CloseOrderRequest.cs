/*
 * Asks to close an order; both the order number and the reason are optional here.
 */
namespace PaymentService.Contracts.Payments;

public sealed class CloseOrderRequest
{
    public string? OrderNo { get; set; }
    public string? Reason { get; set; }
}
