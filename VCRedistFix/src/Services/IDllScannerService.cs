using VCRedistFix.Models;

namespace VCRedistFix.Services;

/// <summary>
/// Scans for missing or corrupt critical DLLs.
/// </summary>
public interface IDllScannerService
{
    Task<List<SystemIssue>> DetectDllIssuesAsync(
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default);
}
