/*
 * Reports .NET detection as either available with a list of versions or unavailable with a reason;
 * the two factory methods build each form.
 */
using System.Collections.Generic;

namespace VCRedistFix.Models;

public sealed class DotNetDetectionResult
{
    public List<DotNetVersion> Versions { get; init; } = new();

    public bool IsAvailable { get; init; }

    public string? UnavailableReason { get; init; }

    /// <summary>
    /// Stores the caller's list reference itself, so later changes to that list show through
    /// Versions.
    /// </summary>
    public static DotNetDetectionResult Available(List<DotNetVersion> versions)
        => new()
        {
            Versions = versions,
            IsAvailable = true
        };

    /// <summary>
    /// Versions keeps its empty default here, so callers can enumerate it without a null check.
    /// </summary>
    public static DotNetDetectionResult Unavailable(string reason)
        => new()
        {
            IsAvailable = false,
            UnavailableReason = reason
        };
}
