/*
 * Plain container filled by one full scan; each list starts empty, and the two nullable fields
 * stay null until .NET or junk file detection fills them.
 */
namespace VCRedistFix.Models;

/// <summary>
/// Everything one full scan detected.
/// </summary>
public class ScanResult
{
    public DateTime ScanStartTime { get; set; }

    public DateTime ScanEndTime { get; set; }

    public List<VCRedistVersion> VCRedistVersions { get; set; } = new();

    public List<DotNetVersion> DotNetVersions { get; set; } = new();

    public DotNetDetectionResult? DotNetDetection { get; set; }

    public List<DirectXComponent> DirectXComponents { get; set; } = new();

    public List<SystemIssue> Issues { get; set; } = new();

    public JunkFileScanSnapshot? JunkFileSnapshot { get; set; }

    /// <summary>
    /// Counts every entry in Issues, including ones already marked as fixed.
    /// </summary>
    public int TotalIssues => Issues.Count;
}
