namespace VCRedistFix.Models;

/// <summary>
/// One badge of the dashboard's scan coverage list.
/// </summary>
public class ScanCoverageItem
{
    public string Glyph { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// A count such as "3", or a status word such as "部分" or "不可用".
    /// </summary>
    public string Value { get; set; } = string.Empty;

    public string BadgeBackground { get; set; } = string.Empty;

    public string BadgeForeground { get; set; } = string.Empty;

    public bool IsOverview { get; set; }

    public SystemInsightScanStatus ScanStatus { get; set; }
}
