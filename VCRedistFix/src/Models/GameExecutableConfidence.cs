namespace VCRedistFix.Models;

/// <summary>
/// How sure discovery is that a candidate is a game. High must stay the default value:
/// any other value needs user confirmation.
/// </summary>
public enum GameExecutableConfidence
{
    High,
    NeedsConfirmation
}
