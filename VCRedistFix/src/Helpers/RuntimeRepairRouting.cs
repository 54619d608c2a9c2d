using VCRedistFix.Models;

namespace VCRedistFix.Helpers;

public static class RuntimeRepairRouting
{
    /// <summary>
    /// DLLs that only the Visual C++ 2015-2022 runtime installs; SFC cannot restore them.
    /// </summary>
    private static readonly HashSet<string> VcRuntimeDllNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "vcruntime140.dll", "vcruntime140_1.dll", "msvcp140.dll", "concrt140.dll"
    };

    /// <summary>
    /// VC++ runtime issues, the runtime issues the scan results page builds from a VC++ version
    /// (MissingComponent / CorruptedFile), and any issue about a VC++ runtime DLL, whatever its
    /// category, go to the VC++ installer.
    /// </summary>
    public static bool UsesVcRedistInstaller(SystemIssue issue)
        => issue.Category is IssueCategory.VCRedistMissing or IssueCategory.VCRedistOutdated
               or IssueCategory.MissingComponent or IssueCategory.CorruptedFile
           || (issue.AffectedComponent is { } component && VcRuntimeDllNames.Contains(component));
}
