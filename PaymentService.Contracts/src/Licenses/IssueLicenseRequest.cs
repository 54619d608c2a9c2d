/*
 * Asks for a license against an order number; device, machine code and previous license number are
 * optional.
 */
namespace PaymentService.Contracts.Licenses;

public sealed class IssueLicenseRequest
{
    public string OrderNo { get; set; } = string.Empty;
    public string? DeviceId { get; set; }
    public string? MachineCode { get; set; }
    public string? PreviousLicenseNo { get; set; }
}
