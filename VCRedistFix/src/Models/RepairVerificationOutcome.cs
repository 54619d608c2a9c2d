namespace VCRedistFix.Models;

/// <summary>
/// Result of one repair command and of the rescan that verifies it.
/// </summary>
public class RepairVerificationOutcome
{
    public bool CommandSucceeded { get; set; }

    public bool VerificationAttempted { get; set; }

    public bool Verified { get; set; }

    public bool RestartRequired { get; set; }

    public string CommandMessage { get; set; } = string.Empty;

    public string VerificationMessage { get; set; } = string.Empty;
}
