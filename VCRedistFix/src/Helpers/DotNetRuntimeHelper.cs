using VCRedistFix.Models;

namespace VCRedistFix.Helpers;

/// <summary>
/// Turns a .NET Framework detection into issues. Only 3.5 and 4.8 are reported, because those are
/// the two versions the .NET repair enables or installs.
/// </summary>
public static class DotNetRuntimeHelper
{
    private const string Net35Component = ".NET Framework 3.5";

    private const string Net48Component = ".NET Framework 4.8";

    /// <summary>
    /// Never null: when the list has no 3.5 entry a not-installed one is returned.
    /// </summary>
    public static DotNetVersion GetNet35(IEnumerable<DotNetVersion> versions)
        => versions.FirstOrDefault(version => version.Major == 3 && version.Minor == 5)
           ?? new DotNetVersion
           {
               Major = 3,
               Minor = 5,
               MinimumRequiredVersion = new Version(3, 5, 0),
               Status = InstallationStatus.NotInstalled
           };

    /// <summary>
    /// The detection service stores the table key 480 in Build for the 4.8 entry (Minor stays 0),
    /// so 4.8 is found by Build, as DotNetDetectionService.DetectVersionAsync does. Never null.
    /// </summary>
    public static DotNetVersion GetNet48(IEnumerable<DotNetVersion> versions)
        => versions.FirstOrDefault(version => version.Major == 4 && version.Build == 480)
           ?? new DotNetVersion
           {
               Major = 4,
               Build = 480,
               MinimumRequiredVersion = new Version(4, 8),
               Status = InstallationStatus.NotInstalled
           };

    /// <summary>
    /// An unavailable detection gives a single DotNetUnavailable issue whose Description is the
    /// reason. Otherwise 3.5 and 4.8 each give an issue when not installed; 4.8 is Outdated rather
    /// than Missing when an older 4.x is installed. Titles never change between scans, because
    /// the rescan after a repair matches issues by Title.
    /// </summary>
    public static List<SystemIssue> CreateIssues(DotNetDetectionResult detection)
    {
        if (!detection.IsAvailable)
        {
            return
            [
                new SystemIssue
                {
                    Title = ".NET Framework 检测不可用",
                    Description = detection.UnavailableReason ?? ".NET Framework 检测不可用。",
                    Severity = IssueSeverity.Warning,
                    Category = IssueCategory.DotNetUnavailable,
                    AffectedComponent = ".NET Framework",
                    SuggestedFix = "以管理员身份运行后重新扫描；若仍不可用，请检查注册表访问权限。"
                }
            ];
        }

        var issues = new List<SystemIssue>();
        var net35 = GetNet35(detection.Versions);
        if (!net35.IsInstalled)
        {
            issues.Add(new SystemIssue
            {
                Title = Net35Component,
                Description = "未启用 .NET Framework 3.5（包括 2.0 和 3.0），依赖它的旧程序无法运行。",
                Severity = IssueSeverity.Error,
                Category = IssueCategory.DotNetMissing,
                AffectedComponent = Net35Component,
                SuggestedFix = "通过 Windows 功能启用 .NET Framework 3.5。"
            });
        }

        var net48 = GetNet48(detection.Versions);
        if (!net48.IsInstalled || !net48.IsCompliant)
        {
            // Max skips nulls and gives null when no 4.x is installed.
            var installed4x = detection.Versions
                .Where(version => version.Major == 4)
                .Select(version => version.InstalledVersion)
                .Max();
            issues.Add(new SystemIssue
            {
                Title = Net48Component,
                Description = installed4x != null
                    ? $"已安装 .NET Framework {installed4x}，低于要求的 4.8。"
                    : "未安装 .NET Framework 4.8。",
                Severity = installed4x != null ? IssueSeverity.Warning : IssueSeverity.Error,
                Category = installed4x != null ? IssueCategory.DotNetOutdated : IssueCategory.DotNetMissing,
                AffectedComponent = Net48Component,
                SuggestedFix = "安装 .NET Framework 4.8。"
            });
        }

        return issues;
    }

    /// <summary>
    /// Maps an issue from CreateIssues back to its version by AffectedComponent. An issue it does
    /// not know counts as unresolved.
    /// </summary>
    public static bool IsIssueResolved(SystemIssue issue, IEnumerable<DotNetVersion> versions)
    {
        DotNetVersion? version = issue.AffectedComponent switch
        {
            Net35Component => GetNet35(versions),
            Net48Component => GetNet48(versions),
            _ => null
        };

        return version is { IsInstalled: true, IsCompliant: true };
    }
}
