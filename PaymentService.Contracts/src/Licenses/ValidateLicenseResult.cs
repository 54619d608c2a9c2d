/*
 * Reports a license check: whether it passed, the SKU and access level found, what was required,
 * and a status with a reason.
 */
namespace PaymentService.Contracts.Licenses;

public sealed class ValidateLicenseResult
{
    public bool Valid { get; set; }

    public string? ProductCode { get; set; }

    public string? SkuCode { get; set; }

    public string? SkuName { get; set; }

    public uint AccessLevel { get; set; }

    public string? RequiredSkuCode { get; set; }

    /// <summary>
    /// Nullable, unlike AccessLevel, so it can be absent when no level is given.
    /// </summary>
    public uint? RequiredAccessLevel { get; set; }

    public string? Status { get; set; }

    public string? Reason { get; set; }
}
