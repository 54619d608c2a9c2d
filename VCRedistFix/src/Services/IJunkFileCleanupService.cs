using VCRedistFix.Models;

namespace VCRedistFix.Services;

/// <summary>
/// Moves the recommended-deletion files of a junk scan snapshot to the Recycle Bin.
/// </summary>
public interface IJunkFileCleanupService
{
    Task<JunkFileCleanupResult> CleanAsync(
        JunkFileScanSnapshot snapshot,
        IProgress<JunkFileCleanupProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
