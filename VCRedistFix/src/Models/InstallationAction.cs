namespace VCRedistFix.Models;

/// <summary>
/// What an installation task does.
/// </summary>
public enum InstallationAction
{
    Install
}
