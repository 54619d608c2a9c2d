using VCRedistFix.Models;

namespace VCRedistFix.Services;

/// <summary>
/// Interface for Visual C++ Redistributable installation and repair operations.
/// </summary>
public interface IVCRedistInstallationService
{
    /// <summary>
    /// Installs a Visual C++ Redistributable version.
    /// </summary>
    /// <param name="version">The version to install.</param>
    /// <param name="progress">Progress reporter for status updates.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The installation result.</returns>
    Task<InstallationResult> InstallAsync(
        VCRedistVersion version,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Repairs a Visual C++ Redistributable installation.
    /// </summary>
    /// <param name="version">The version to repair.</param>
    /// <param name="progress">Progress reporter for status updates.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The repair result.</returns>
    Task<InstallationResult> RepairAsync(
        VCRedistVersion version,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Installs all missing Visual C++ Redistributables.
    /// </summary>
    /// <param name="versions">Versions to install.</param>
    /// <param name="progress">Progress reporter for status updates.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The overall installation result.</returns>
    Task<InstallationResult> InstallAllMissingAsync(
        IEnumerable<VCRedistVersion> versions,
        IProgress<InstallationTask>? progress = null,
        CancellationToken cancellationToken = default);
}
