using VCRedistFix.Models;

namespace VCRedistFix.Services;

/// <summary>
/// Detects the installed .NET Framework versions.
/// </summary>
public interface IDotNetDetectionService
{
    Task<DotNetDetectionResult> DetectAsync();
}
