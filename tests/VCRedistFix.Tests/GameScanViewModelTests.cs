/*
 * Tests GameScanViewModel in two ways: a real dependency scan of a chosen executable, and
 * restoring the selection after rediscovery. The first test scans twice and adds a DLL to a temp
 * "system" folder between the runs, so one result has a missing import and the other is clean. It
 * also records which property changes are raised. The second test uses a fixed discovery service,
 * so the candidate list can be rebuilt without touching running processes.
 */
using VCRedistFix.Models;
using VCRedistFix.Services;
using VCRedistFix.ViewModels;
using Xunit;

namespace VCRedistFix.Tests;

public sealed class GameScanViewModelTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("dlldoctor-game-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task Scans_the_chosen_exe_and_reports_a_missing_import_then_a_clean_result()
    {
        // Any Roslyn-built assembly is a PE that imports mscoree.dll.
        var exe = CopyPe("Game.exe");
        // An empty folder is passed as both directory lists of the scan service, so at first no
        // import can be found there.
        var system = Directory.CreateDirectory(Path.Combine(_folder, "system")).FullName;
        var viewModel = new GameScanViewModel(new GameDependencyScanService([system], [system]));
        var changed = new List<string?>();
        // Records every raised property name so the second scan's notifications can be checked.
        viewModel.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        viewModel.SetSelectedExecutablePaths([exe]);
        Assert.True(viewModel.CanStartScan);
        // Awaiting the command means the scan and the result update have finished before the
        // assertions.
        await viewModel.StartScanCommand.ExecuteAsync(null);

        Assert.True(viewModel.HasScanResult);
        Assert.True(viewModel.HasIssues);
        // Other imports may also be reported, so the filter picks out mscoree.dll, and Single
        // requires exactly one issue for it.
        var issue = Assert.Single(viewModel.Issues, i => i.DependencyName.Equals("mscoree.dll", StringComparison.OrdinalIgnoreCase));
        Assert.Equal(GameDependencyIssueKind.MissingDependency, issue.Kind);
        Assert.Equal("Game.exe", issue.SourceModuleDisplayName);

        // With the import present in the system folder the same scan finds nothing, and the
        // empty-state text that depends on the result is announced.
        File.Copy(exe, Path.Combine(system, "mscoree.dll"));
        // Clearing here leaves only the second scan's notifications to check.
        changed.Clear();
        await viewModel.StartScanCommand.ExecuteAsync(null);

        Assert.True(viewModel.HasNoIssues);
        // EmptyStateMessage depends on the result, so it must be announced when the result turns
        // clean.
        Assert.Contains(nameof(GameScanViewModel.EmptyStateMessage), changed);
        Assert.Equal("已检查具体游戏程序及依赖，未发现缺失 DLL。", viewModel.EmptyStateMessage);
    }

    [Fact]
    public async Task Redetection_restores_the_earlier_selection_on_the_new_candidates()
    {
        var first = CopyPe("First.exe");
        var second = CopyPe("Second.exe");
        // Both paths come back as high-confidence candidates on every discovery.
        var viewModel = new GameScanViewModel(new FixedDiscovery(first, second));
        // The selection is set by path before discovery. Discovery then builds new candidate
        // objects, and the earlier path must be selected on them.
        viewModel.SetSelectedExecutablePaths([first]);

        await viewModel.DiscoverRunningGamesAsync();

        var restored = viewModel.Candidates.Single(c => c.ExecutablePath == first);
        Assert.True(restored.IsSelected);
        Assert.False(viewModel.Candidates.Single(c => c.ExecutablePath == second).IsSelected);
        // Assert.Same shows that SelectedCandidate points to the rebuilt candidate object, not a
        // leftover one.
        Assert.Same(restored, viewModel.SelectedCandidate);
        Assert.Equal([first], viewModel.SelectedExecutablePaths);
    }

    private string CopyPe(string name)
    {
        var path = Path.Combine(_folder, name);
        // Any PE will do, so the test assembly is copied under the wanted name.
        File.Copy(typeof(GameScanViewModelTests).Assembly.Location, path);
        return path;
    }

    /// <summary>
    /// Discovery that always finds the same high-confidence games; scanning is not used.
    /// </summary>
    private sealed class FixedDiscovery(params string[] paths) : IGameDependencyScanService
    {
        public Task<GameExecutableDiscoveryResult> DiscoverRunningExecutablesAsync(CancellationToken cancellationToken)
            => Task.FromResult(new GameExecutableDiscoveryResult
            {
                Candidates = paths.Select(path => new GameExecutableCandidate
                {
                    ExecutablePath = path,
                    DisplayName = Path.GetFileName(path),
                    Confidence = GameExecutableConfidence.High
                }).ToArray()
            });

        /// <summary>
        /// These tests never scan through this fake, so any scan call fails the test.
        /// </summary>
        public Task<GameDependencyScanResult> ScanAsync(IReadOnlyList<string> executablePaths, CancellationToken cancellationToken)
            => throw new NotSupportedException();
    }
}
