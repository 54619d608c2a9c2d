namespace VCRedistFix.Models;

/// <summary>
/// Installation state of a runtime component.
/// </summary>
public enum InstallationStatus
{
    NotInstalled,
    Missing,
    Installed,
    UpdateAvailable
}
