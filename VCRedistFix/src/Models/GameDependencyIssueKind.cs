namespace VCRedistFix.Models;

/// <summary>
/// Kind of problem found in a game's dependency graph.
/// </summary>
public enum GameDependencyIssueKind
{
    MissingDependency,
    UnreadableModule,
    InvalidPeModule,
    UnresolvedImport
}
