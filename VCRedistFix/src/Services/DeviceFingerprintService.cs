using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Serilog;

namespace VCRedistFix.Services;

/// <summary>
/// Derives the device id and machine code from the Windows machine GUID (the host name elsewhere
/// or when it cannot be read). Only hashes leave this class, never the raw value.
/// </summary>
public sealed class DeviceFingerprintService : IDeviceFingerprintService
{
    private readonly Lazy<string> _source = new(ReadMachineSource);

    public string GetDeviceId()
    {
        return Hash("device", _source.Value);
    }

    public string GetMachineCode()
    {
        return Hash("machine", _source.Value);
    }

    private static string ReadMachineSource()
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                var machineGuid = ReadMachineGuid();
                if (!string.IsNullOrWhiteSpace(machineGuid))
                {
                    return machineGuid;
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to read the machine GUID");
            }
        }

        return Environment.MachineName;
    }

    [SupportedOSPlatform("windows")]
    private static string? ReadMachineGuid()
    {
        // The 64-bit view, because a 32-bit process is redirected to a view without MachineGuid.
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return key?.GetValue("MachineGuid") as string;
    }

    private static string Hash(string purpose, string source)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes("DLLDoctor\n" + purpose + "\n" + source.Trim().ToUpperInvariant()));
        return Convert.ToHexString(bytes, 0, 16);
    }
}
