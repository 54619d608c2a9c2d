namespace VCRedistFix.Models;

/// <summary>
/// Captures the result of a DirectX legacy runtime repair attempt.
/// </summary>
public sealed record DirectXRepairResult(
    bool Success,
    string Message,
    IReadOnlyCollection<string> CheckedComponentNames,
    IReadOnlyCollection<string> UnresolvedComponentNames);
