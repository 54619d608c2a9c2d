/*
 * Carries the discovered executable candidates, empty by default, and the number of processes that
 * discovery skipped.
 */
using System.Collections.Generic;

namespace VCRedistFix.Models;

public sealed class GameExecutableDiscoveryResult
{
    public IReadOnlyList<GameExecutableCandidate> Candidates { get; init; } =
        [];

    public int SkippedProcessCount { get; init; }
}
