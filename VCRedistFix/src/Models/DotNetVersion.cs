namespace VCRedistFix.Models
{
    /// <summary>
    /// Represents information about a .NET Framework version
    /// </summary>
    public class DotNetVersion
    {
        /// <summary>
        /// Gets the display name for the version (e.g., ".NET Framework 4.8.0")
        /// </summary>
        public string DisplayName => $".NET Framework {Major}.{Minor}.{Build}";

        /// <summary>
        /// Gets or sets the major version number
        /// </summary>
        public int Major { get; set; }

        /// <summary>
        /// Gets or sets the minor version number
        /// </summary>
        public int Minor { get; set; }

        /// <summary>
        /// Gets or sets the build number
        /// </summary>
        public int Build { get; set; }

        /// <summary>
        /// Gets or sets the product code used for detection
        /// </summary>
        public string ProductCode { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the minimum required version for system functionality
        /// </summary>
        public Version MinimumRequiredVersion { get; set; } = new Version(0, 0, 0);

        /// <summary>
        /// Gets whether this version is currently installed
        /// </summary>
        public bool IsInstalled => InstalledVersion != null;

        /// <summary>
        /// Gets whether this version meets the minimum requirements
        /// </summary>
        public bool IsCompliant => IsInstalled && InstalledVersion >= MinimumRequiredVersion;

        /// <summary>
        /// Gets or sets the installed version (if installed)
        /// </summary>
        public Version? InstalledVersion { get; set; }

        /// <summary>
        /// Gets or sets the installation date (if installed)
        /// </summary>
        public DateTime? InstallDate { get; set; }

        /// <summary>
        /// Gets or sets the installation location (if installed)
        /// </summary>
        public string? InstallLocation { get; set; }

        /// <summary>
        /// Gets or sets the path to the installer
        /// </summary>
        public string? InstallerPath { get; set; }

        /// <summary>
        /// Gets or sets the current installation status
        /// </summary>
        public InstallationStatus Status { get; set; }
    }
}
