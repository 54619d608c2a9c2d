namespace VCRedistFix.Models;

/// <summary>
/// Severity of a game dependency issue, lowest first.
/// </summary>
public enum GameDependencySeverity
{
    Info,
    Warning,
    Error
}
