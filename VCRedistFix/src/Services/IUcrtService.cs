using VCRedistFix.Models;

namespace VCRedistFix.Services;

/// <summary>
/// Checks and repairs the Universal C Runtime.
/// </summary>
public interface IUcrtService
{
    Task<List<SystemIssue>> CheckUcrtStatusAsync();

    Task<bool> RepairUcrtAsync(
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default);
}
