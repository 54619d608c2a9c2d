namespace VCRedistFix.Models;

/// <summary>
/// Result of one insight scan. Count is the number shown for the scan and need not equal the
/// number of issues listed.
/// </summary>
public class SystemInsightDetails
{
    public SystemInsightDetails(
        int count,
        IEnumerable<SystemIssue> issues,
        bool showWhenEmpty = false,
        JunkFileScanSummary? junkFileSummary = null,
        JunkFileScanSnapshot? junkFileSnapshot = null,
        SystemInsightScanStatus scanStatus = SystemInsightScanStatus.Completed,
        string? scanStatusMessage = null)
    {
        Count = count;
        Issues = issues.ToList();
        ShowWhenEmpty = showWhenEmpty;
        JunkFileSummary = junkFileSummary;
        JunkFileSnapshot = junkFileSnapshot;
        ScanStatus = scanStatus;
        ScanStatusMessage = scanStatusMessage;
    }

    public int Count { get; }

    public IReadOnlyList<SystemIssue> Issues { get; }

    public bool ShowWhenEmpty { get; }

    public JunkFileScanSummary? JunkFileSummary { get; }

    public JunkFileScanSnapshot? JunkFileSnapshot { get; }

    public SystemInsightScanStatus ScanStatus { get; }

    public string? ScanStatusMessage { get; }
}
