using System;
using System.Collections.Generic;

namespace VCRedistFix.Services;

/// <summary>
/// Reads .NET Framework installation state from the Windows registry
/// </summary>
public sealed class WindowsDotNetRegistryReader : IDotNetRegistryReader
{
    /// <summary>
    /// Forwards to the static registry reader so tests can supply a different
    /// IDotNetRegistryReader.
    /// </summary>
    public DotNetDetectionService.RegistryReadResult<Dictionary<int, Version>> DetectDotNet4xVersions()
        => DotNetDetectionService.DetectDotNet4xVersions();

    /// <summary>
    /// Same forwarding for the 3.5 Install value.
    /// </summary>
    public DotNetDetectionService.RegistryReadResult<bool> ReadNet35InstallState()
        => DotNetDetectionService.ReadNet35InstallState();
}
