using VCRedistFix.Models;

namespace VCRedistFix.Services;

/// <summary>
/// Read-only evidence scans of the system: event logs, registry, temp files, network settings
/// and error codes. None of them throws; what cannot be read comes back as Unavailable or
/// PartiallyCompleted with the reason in ScanStatusMessage.
/// </summary>
public interface ISystemInsightsService
{
    Task<FullScanInsights> CollectAsync();

    Task<SystemInsightDetails> GetApplicationCrashDetailsAsync();

    Task<SystemInsightDetails> GetSystemErrorDetailsAsync();

    Task<SystemInsightDetails> GetRegistryIssueDetailsAsync();

    Task<SystemInsightDetails> GetJunkFileDetailsAsync(IProgress<SystemInsightDetails>? progress = null);

    Task<SystemInsightDetails> GetNetworkIssueDetailsAsync();

    Task<SystemInsightDetails> GetErrorCodeDetailsAsync();
}
