namespace VCRedistFix.Services;

/// <summary>
/// Stable identifiers of this machine, sent with orders, licences and client sessions.
/// </summary>
public interface IDeviceFingerprintService
{
    string GetDeviceId();

    string GetMachineCode();
}
