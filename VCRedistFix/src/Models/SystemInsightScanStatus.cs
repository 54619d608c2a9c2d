namespace VCRedistFix.Models;

/// <summary>
/// How far one insight scan got. Completed is the default value.
/// </summary>
public enum SystemInsightScanStatus
{
    Completed,
    PartiallyCompleted,
    Unavailable
}
