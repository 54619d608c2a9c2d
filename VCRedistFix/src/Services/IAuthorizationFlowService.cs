namespace VCRedistFix.Services;

/// <summary>
/// The licence gate in front of every repair.
/// </summary>
public interface IAuthorizationFlowService
{
    /// <summary>
    /// True when the server confirms a valid licence for this device, either the stored one or one
    /// bought in the payment window opened over owner; false otherwise. owner is the Window to open
    /// over, or null; it is typed object so that the check, which runs before any window, needs
    /// no WPF type.
    /// </summary>
    Task<bool> EnsureAuthorizedAsync(object? owner);
}
