using VCRedistFix.Models;

namespace VCRedistFix.Services;

/// <summary>
/// Finds running games and reads the PE imports of a game's executables and top-level DLLs.
/// </summary>
public interface IGameDependencyScanService
{
    Task<GameExecutableDiscoveryResult> DiscoverRunningExecutablesAsync(CancellationToken cancellationToken);

    Task<GameDependencyScanResult> ScanAsync(IReadOnlyList<string> executablePaths, CancellationToken cancellationToken);
}
