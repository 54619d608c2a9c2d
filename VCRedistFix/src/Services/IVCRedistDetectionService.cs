using VCRedistFix.Models;

namespace VCRedistFix.Services;

/// <summary>
/// Interface for Visual C++ Redistributable detection operations.
/// </summary>
public interface IVCRedistDetectionService
{
    /// <summary>
    /// Detects all installed Visual C++ Redistributable versions.
    /// </summary>
    /// <returns>List of detected VCRedistVersion objects.</returns>
    Task<List<VCRedistVersion>> DetectInstalledVersionsAsync();

    /// <summary>
    /// Detects a specific Visual C++ Redistributable version.
    /// </summary>
    /// <param name="year">The version year.</param>
    /// <param name="architecture">The target architecture.</param>
    /// <returns>The detected VCRedistVersion, or null if not found.</returns>
    Task<VCRedistVersion?> DetectVersionAsync(int year, string architecture);

    /// <summary>
    /// Checks if a specific version is installed.
    /// </summary>
    /// <param name="year">The version year.</param>
    /// <param name="architecture">The target architecture.</param>
    /// <returns>True if installed, false otherwise.</returns>
    Task<bool> IsInstalledAsync(int year, string architecture);

    /// <summary>
    /// Gets the installed version number for a specific year and architecture.
    /// </summary>
    /// <param name="year">The version year.</param>
    /// <param name="architecture">The target architecture.</param>
    /// <returns>The installed version, or null if not found.</returns>
    Task<Version?> GetInstalledVersionAsync(int year, string architecture);
}
