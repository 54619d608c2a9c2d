/*
 * Describes one DirectX component's detection state, including whether it is installed, where it
 * lives and how it is shown. Name, Description and DisplayName default to empty strings, and the
 * other text fields may be null.
 */
namespace VCRedistFix.Models
{
    public class DirectXComponent
    {
        public string Name { get; set; } = string.Empty;
        public bool IsInstalled { get; set; }
        public string? Version { get; set; }
        public string? FilePath { get; set; }
        public string Description { get; set; } = string.Empty;
        public string? Architecture { get; set; }
    public bool IsLegacyRuntime { get; set; }
        public InstallationStatus Status { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    }
}
