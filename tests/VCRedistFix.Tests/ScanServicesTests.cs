using VCRedistFix.Models;
using VCRedistFix.Services;
using Xunit;

namespace VCRedistFix.Tests;

public sealed class ScanServicesTests : IDisposable
{
    private readonly string _temp = Directory.CreateTempSubdirectory("dlldoctor-scan-").FullName;

    public void Dispose() => Directory.Delete(_temp, recursive: true);

    private string CreateFile(string relativePath, DateTime lastWriteUtc)
    {
        var path = Path.Combine(_temp, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "junk");
        File.SetLastWriteTimeUtc(path, lastWriteUtc);
        return path;
    }

    [Fact]
    public async Task Junk_scan_classifies_each_kind_and_its_snapshot_is_cleaned()
    {
        var old = DateTime.UtcNow.AddDays(-3);
        var staleTemp = CreateFile("old.tmp", old);
        CreateFile(Path.Combine("app", "crash.dmp"), old);
        CreateFile("fresh.tmp", DateTime.UtcNow);

        var details = await new SystemInsightsService(new[] { _temp }).GetJunkFileDetailsAsync();

        var summary = details.JunkFileSummary!;
        Assert.Equal(SystemInsightScanStatus.Completed, details.ScanStatus);
        Assert.Equal(3, details.Count);
        Assert.Equal(1, summary.RecommendedDeletion.Count);
        Assert.Equal(1, summary.RecommendedRetention.Count);
        Assert.Equal(1, summary.OptionalCleanup.Count);
        Assert.Equal(summary.TotalCount, summary.RecommendedDeletion.Count + summary.RecommendedRetention.Count + summary.OptionalCleanup.Count);
        Assert.Equal(staleTemp, Assert.Single(summary.RecommendedDeletion.Items).Path);
        Assert.Equal(3, details.Issues.Count(issue => issue.IsSummary && issue.JunkFileCategory is not null && issue.Category == IssueCategory.Other));

        var recycleBin = new RecordingRecycleBin();
        var result = await new JunkFileCleanupService(recycleBin).CleanAsync(details.JunkFileSnapshot!);

        Assert.Equal(1, result.SuccessfulCount);
        Assert.Equal(new[] { staleTemp }, recycleBin.Recycled);
    }

    [Fact]
    public async Task Game_scan_reports_an_import_missing_from_the_system_folder_and_resolves_it_when_present()
    {
        // A .NET assembly is a real x86 PE image importing mscoree.dll.
        var gameDirectory = Directory.CreateDirectory(Path.Combine(_temp, "game")).FullName;
        var executable = Path.Combine(gameDirectory, "game.exe");
        File.Copy(typeof(GameDependencyScanService).Assembly.Location, executable);
        var emptySystem = Directory.CreateDirectory(Path.Combine(_temp, "system-empty")).FullName;
        var fullSystem = Directory.CreateDirectory(Path.Combine(_temp, "system-full")).FullName;
        File.Copy(typeof(GameDependencyScanService).Assembly.Location, Path.Combine(fullSystem, "mscoree.dll"));

        var missing = await new GameDependencyScanService(new[] { emptySystem }, new[] { emptySystem })
            .ScanAsync(new[] { executable }, CancellationToken.None);

        Assert.True(missing.IsExecutableValid);
        Assert.True(missing.IsComplete);
        Assert.Equal(new[] { gameDirectory }, missing.GameDirectories);
        Assert.Equal(1, missing.ScannedModuleCount);
        var issue = Assert.Single(missing.Issues);
        Assert.Equal(GameDependencyIssueKind.MissingDependency, issue.Kind);
        Assert.Equal("mscoree.dll", issue.DependencyName, ignoreCase: true);
        Assert.Contains(Path.Combine(emptySystem, issue.DependencyName), issue.CheckedPaths);

        var resolved = await new GameDependencyScanService(new[] { fullSystem }, new[] { fullSystem })
            .ScanAsync(new[] { executable }, CancellationToken.None);

        Assert.Empty(resolved.Issues);
        var resolution = Assert.Single(resolved.Resolutions);
        Assert.Equal(GameDependencyResolutionStatus.Resolved, resolution.ResolutionStatus);
        Assert.Equal(Path.Combine(fullSystem, resolution.DependencyName), resolution.ResolvedPath);
    }

    [Fact]
    public async Task Event_log_insight_is_unavailable_with_a_reason_off_Windows()
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        var details = await new SystemInsightsService().GetApplicationCrashDetailsAsync();

        Assert.Equal(SystemInsightScanStatus.Unavailable, details.ScanStatus);
        Assert.False(string.IsNullOrWhiteSpace(details.ScanStatusMessage));
        Assert.Equal(0, details.Count);
    }
}
