using CommunityToolkit.Mvvm.ComponentModel;

namespace VCRedistFix.Models;

/// <summary>
/// One problem found by a scan. IsFixed and Description raise change notifications because
/// repairs update them while the issue is on screen.
/// </summary>
public partial class SystemIssue : ObservableObject
{
    [ObservableProperty]
    private string _description = string.Empty;

    [ObservableProperty]
    private bool _isFixed;

    public string Title { get; set; } = string.Empty;

    public IssueSeverity Severity { get; set; }

    public IssueCategory Category { get; set; }

    public string AffectedComponent { get; set; } = string.Empty;

    public string? SuggestedFix { get; set; }

    /// <summary>
    /// Marks an aggregated row (e.g. one junk file category) rather than a single finding.
    /// </summary>
    public bool IsSummary { get; set; }

    /// <summary>
    /// Set on junk file summary rows to the category they stand for.
    /// </summary>
    public JunkFileCategory? JunkFileCategory { get; set; }
}
