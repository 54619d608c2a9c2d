/*
 * Asks about one order by number; the number is nullable, so it may be missing.
 */
namespace PaymentService.Contracts.Payments;

public sealed class QueryOrderRequest
{
    public string? OrderNo { get; set; }
}
