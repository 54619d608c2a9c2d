namespace VCRedistFix.Models;

/// <summary>
/// One Visual C++ runtime (year and architecture) with its detected install state.
/// </summary>
public class VCRedistVersion
{
    /// <summary>
    /// Example: "Visual C++ 2022 x64".
    /// </summary>
    public string DisplayName => $"Visual C++ {(int)Year} {(Architecture == Architecture.X64 ? "x64" : "x86")}";

    public VCRedistYear Year { get; set; }

    public Architecture Architecture { get; set; }

    public Version MinimumRequiredVersion { get; set; } = new Version(0, 0, 0);

    public string? ProductCodeMinimum { get; set; }

    public Version? InstalledVersion { get; set; }

    public bool IsInstalled => InstalledVersion != null;

    public bool IsCompliant => IsInstalled && InstalledVersion >= MinimumRequiredVersion;

    public InstallationStatus Status { get; set; }

    public DateTime? InstallDate { get; set; }

    public string? InstallLocation { get; set; }
}
