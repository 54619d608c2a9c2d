/*
 * Asks to open a client session for an app and product, with optional channel, source, install,
 * device, machine and version details; every property is a nullable string.
 */
namespace PaymentService.Contracts.Sessions;

public sealed class InitializeClientSessionRequest
{
    public string? AppCode { get; set; }

    public string? ProductCode { get; set; }

    public string? ChannelCode { get; set; }

    public string? SoftwareId { get; set; }

    public string? SourceUserId { get; set; }

    public string? InstallId { get; set; }

    public string? DeviceId { get; set; }

    public string? MachineCode { get; set; }

    public string? ClientVersion { get; set; }
}
