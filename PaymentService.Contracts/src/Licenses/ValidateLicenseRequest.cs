/*
 * Asks whether a license key is valid for a product, optionally against a required SKU, a device
 * and a client version.
 */
namespace PaymentService.Contracts.Licenses;

public sealed class ValidateLicenseRequest
{
    public string ProductCode { get; set; } = string.Empty;

    public string LicenseKey { get; set; } = string.Empty;

    /// <summary>
    /// Optional and left null when no SKU is named.
    /// </summary>
    public string? RequiredSkuCode { get; set; }

    public string? DeviceId { get; set; }

    public string? MachineCode { get; set; }

    public string? ClientVersion { get; set; }
}
