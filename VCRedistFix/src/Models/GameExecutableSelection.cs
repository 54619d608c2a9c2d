namespace VCRedistFix.Models;

/// <summary>
/// Represents the game executable selected by the user.
/// </summary>
public sealed class GameExecutableSelection
{
    /// <summary>
    /// Full path to the selected game executable.
    /// </summary>
    public string ExecutablePath { get; init; } = "";

    /// <summary>
    /// Display name derived from the executable name.
    /// </summary>
    public string DisplayName { get; init; } = "";

    /// <summary>
    /// Directory containing the selected game executable.
    /// </summary>
    public string GameDirectory { get; init; } = "";
}
