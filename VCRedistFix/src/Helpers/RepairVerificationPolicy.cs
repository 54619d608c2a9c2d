using VCRedistFix.Models;

namespace VCRedistFix.Helpers;

public static class RepairVerificationPolicy
{
    /// <summary>
    /// A repair counts as complete only when its command succeeded and a rescan was attempted and
    /// confirmed it. A missing outcome is never complete.
    /// </summary>
    public static bool CanMarkRepairComplete(RepairVerificationOutcome? outcome)
        => outcome is { CommandSucceeded: true, VerificationAttempted: true, Verified: true };
}
