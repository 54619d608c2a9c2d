namespace VCRedistFix.Models;

/// <summary>
/// Outcome of resolving one imported DLL name to a file.
/// </summary>
public enum GameDependencyResolutionStatus
{
    Resolved,
    Missing,
    ApiSetContract,
    Unreadable,
    InvalidPe,
    Unresolved
}
