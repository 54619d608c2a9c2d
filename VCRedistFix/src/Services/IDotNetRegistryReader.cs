namespace VCRedistFix.Services;

/// <summary>
/// Reads the .NET Framework install state from the registry.
/// </summary>
public interface IDotNetRegistryReader
{
    DotNetDetectionService.RegistryReadResult<Dictionary<int, Version>> DetectDotNet4xVersions();

    DotNetDetectionService.RegistryReadResult<bool> ReadNet35InstallState();
}
