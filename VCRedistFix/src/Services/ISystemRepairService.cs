/*
 * Declares the repair steps. A scan yields SystemIssue items, which ExecuteRepairAsync repairs one
 * at a time. The system file repair, its verification and the UCRT repair run on their own. Every
 * step reports text progress and accepts a cancellation token.
 */
using VCRedistFix.Models;

namespace VCRedistFix.Services;

/// <summary>
/// Scans for and repairs DLL, UCRT, VC++ and protected system file issues.
/// </summary>
public interface ISystemRepairService
{
    Task<List<SystemIssue>> ScanForIssuesAsync(
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// SFC and DISM are reported separately, so one can fail while the other succeeds.
    /// </summary>
    Task<(bool sfcSuccess, bool dismSuccess)> RepairSystemFilesAsync(
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default);

    Task<RepairVerificationOutcome> VerifySystemFilesAsync(
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default);

    Task<bool> RepairUcrtAsync(
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default);

    Task<bool> ExecuteRepairAsync(
        SystemIssue issue,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default);
}
