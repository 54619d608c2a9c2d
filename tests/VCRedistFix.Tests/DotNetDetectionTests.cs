/*
 * Tests how the .NET detection service turns registry answers into version records and issues,
 * with a fake reader standing in for the Windows registry. The fake feeds DotNetDetectionService.
 * DotNetRuntimeHelper then turns the detection result into issues, and later checks an earlier
 * issue against the versions from a fresh scan. The cases are an installed 4.7.2 with 3.5, an
 * empty registry, and a registry whose 4.x branch cannot be read.
 */
using VCRedistFix.Helpers;
using VCRedistFix.Models;
using VCRedistFix.Services;
using Xunit;

namespace VCRedistFix.Tests;

public class DotNetDetectionTests
{
    /// <summary>
    /// Answers like the registry: a 4.x Release value mapped to its version, and the 3.5 Install
    /// state; or, when a reason is given, like a registry that cannot be read.
    /// </summary>
    private sealed class FakeRegistryReader(int release, Version? version4x, bool net35Installed, string? unreadableReason = null)
        : IDotNetRegistryReader
    {
        /// <summary>
        /// A reason makes the 4.x read report Unavailable. Otherwise it returns a map keyed by the
        /// given Release value, and the map is empty when no version is given, which reads as no
        /// 4.x at all.
        /// </summary>
        public DotNetDetectionService.RegistryReadResult<Dictionary<int, Version>> DetectDotNet4xVersions()
            => unreadableReason != null
                ? DotNetDetectionService.RegistryReadResult<Dictionary<int, Version>>.Unavailable(unreadableReason)
                : DotNetDetectionService.RegistryReadResult<Dictionary<int, Version>>.Available(
                    version4x == null ? new() : new() { [release] = version4x });

        /// <summary>
        /// The 3.5 read always succeeds, so only the 4.x read can fail in these tests.
        /// </summary>
        public DotNetDetectionService.RegistryReadResult<bool> ReadNet35InstallState()
            => DotNetDetectionService.RegistryReadResult<bool>.Available(net35Installed);
    }

    [Fact]
    public async Task Registry_with_472_and_35_reports_only_48_outdated_until_48_is_installed()
    {
        // The Release value 461808 is paired with 4.7.2 here, and 3.5 is reported as installed.
        var detection = await new DotNetDetectionService(new FakeRegistryReader(461808, new Version(4, 7, 2), true)).DetectAsync();

        Assert.True(detection.IsAvailable);
        Assert.True(DotNetRuntimeHelper.GetNet35(detection.Versions).IsInstalled);
        Assert.False(DotNetRuntimeHelper.GetNet48(detection.Versions).IsInstalled);
        // This pins how the service stores 4.7.2: Major 4, Minor 72, Build 472, and marked both
        // installed and compliant.
        Assert.Contains(detection.Versions, v => v.Major == 4 && v.Build == 472 && v.Minor == 72 && v.IsInstalled && v.IsCompliant);

        // 3.5 is present and 4.7.2 counts as compliant, yet 4.8 is not installed, so exactly one
        // issue appears, in the outdated category.
        var issue = Assert.Single(DotNetRuntimeHelper.CreateIssues(detection));
        Assert.Equal(IssueCategory.DotNetOutdated, issue.Category);
        Assert.False(DotNetRuntimeHelper.IsIssueResolved(issue, detection.Versions));

        // After the repair the rescan finds 4.8.1 and the same issue counts as resolved.
        var afterRepair = await new DotNetDetectionService(new FakeRegistryReader(533320, new Version(4, 8, 1), true)).DetectAsync();
        // The same issue object from the first scan is checked against the second scan's versions,
        // which is how a rescan confirms a repair.
        Assert.Empty(DotNetRuntimeHelper.CreateIssues(afterRepair));
        Assert.True(DotNetRuntimeHelper.IsIssueResolved(issue, afterRepair.Versions));
    }

    [Fact]
    public async Task Empty_registry_reports_35_and_48_missing()
    {
        // A null 4.x version gives an empty map, and 3.5 is reported absent.
        var detection = await new DotNetDetectionService(new FakeRegistryReader(0, null, false)).DetectAsync();

        var issues = DotNetRuntimeHelper.CreateIssues(detection);

        // Both absent runtimes produce an issue, each in the missing category.
        Assert.Equal(2, issues.Count);
        Assert.All(issues, issue => Assert.Equal(IssueCategory.DotNetMissing, issue.Category));
    }

    [Fact]
    public async Task Unreadable_registry_gives_one_unavailable_issue_carrying_the_reason()
    {
        const string reason = "读取 .NET Framework 4.x 注册表时访问被拒绝。";
        // 3.5 still reads as installed, but the failing 4.x read alone makes the whole detection
        // unavailable and leaves Versions empty.
        var detection = await new DotNetDetectionService(new FakeRegistryReader(0, null, true, reason)).DetectAsync();

        Assert.False(detection.IsAvailable);
        Assert.Equal(reason, detection.UnavailableReason);
        Assert.Empty(detection.Versions);

        var issue = Assert.Single(DotNetRuntimeHelper.CreateIssues(detection));
        Assert.Equal(IssueCategory.DotNetUnavailable, issue.Category);
        // The reason passes through unchanged as the description of the single unavailable issue.
        Assert.Equal(reason, issue.Description);
    }
}
