/*
 * Describes an issued license: its number and key, the SKU it grants with an access level, a
 * status and an optional expiry.
 */
using System;

namespace PaymentService.Contracts.Licenses;

public sealed class IssueLicenseResult
{
    public string LicenseNo { get; set; } = string.Empty;
    public string LicenseKey { get; set; } = string.Empty;
    public string SkuCode { get; set; } = string.Empty;
    public string SkuName { get; set; } = string.Empty;
    public uint AccessLevel { get; set; }
    public string? PreviousLicenseNo { get; set; }
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "New" unless something else is set.
    /// </summary>
    public string CommercialAction { get; set; } = "New";
    /// <summary>
    /// Null when no expiry is set.
    /// </summary>
    public DateTimeOffset? ExpireTime { get; set; }
}
