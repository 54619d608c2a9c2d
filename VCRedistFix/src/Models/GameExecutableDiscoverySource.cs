namespace VCRedistFix.Models;

/// <summary>
/// Where a running game candidate was found.
/// </summary>
public enum GameExecutableDiscoverySource
{
    Unknown,
    Steam,
    Epic,
    FullscreenWindow
}
