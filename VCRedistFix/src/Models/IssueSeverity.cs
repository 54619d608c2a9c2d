namespace VCRedistFix.Models;

/// <summary>
/// Severity of a detected issue, lowest first.
/// </summary>
public enum IssueSeverity
{
    Info,
    Warning,
    Error,
    Critical
}
