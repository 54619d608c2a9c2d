/*
 * One priced SKU of a product: code, name, price with currency, license type, access level,
 * duration and device limit.
 */
namespace PaymentService.Contracts.Payments;

public sealed class ProductSkuPriceItem
{
    public string SkuCode { get; set; } = string.Empty;
    public string SkuName { get; set; } = string.Empty;
    public decimal PriceAmount { get; set; }
    public string CurrencyCode { get; set; } = string.Empty;
    public string LicenseType { get; set; } = string.Empty;
    public uint AccessLevel { get; set; }
    /// <summary>
    /// Nullable, unlike the other numbers, so a SKU may carry no duration.
    /// </summary>
    public uint? DurationDays { get; set; }
    public uint DeviceLimit { get; set; }
}
