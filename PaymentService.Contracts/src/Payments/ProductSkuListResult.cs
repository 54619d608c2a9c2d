namespace PaymentService.Contracts.Payments;

/// <summary>
/// The priced SKUs of one product.
/// </summary>
public sealed class ProductSkuListResult
{
    public List<ProductSkuPriceItem> Items { get; set; } = [];
}
