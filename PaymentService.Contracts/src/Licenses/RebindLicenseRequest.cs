/*
 * Asks to rebind an existing license number to a device or machine code.
 */
namespace PaymentService.Contracts.Licenses;

public sealed class RebindLicenseRequest
{
    public string LicenseNo { get; set; } = string.Empty;
    public string? DeviceId { get; set; }
    public string? MachineCode { get; set; }
}
