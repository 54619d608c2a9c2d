/*
 * Tests that cancelling reaches the installer's token while an install started from
 * InstallationViewModel is still running. It also tests that a second install request made
 * meanwhile does not start another install. The fake installer records every token it gets and
 * hands back one shared task. That task stays pending until the test completes it.
 */
using VCRedistFix.Models;
using VCRedistFix.Services;
using VCRedistFix.ViewModels;
using Xunit;

namespace VCRedistFix.Tests;

public class InstallationViewModelTests
{
    [Fact]
    public async Task Cancel_stops_the_running_installation_and_no_second_one_starts_beside_it()
    {
        var installer = new PendingInstaller();
        var viewModel = new InstallationViewModel(installer);
        VCRedistVersion[] versions = [new() { Year = VCRedistYear.VC2022, Architecture = Architecture.X64 }];

        // Not awaited, so the first install is still pending when cancel and the second request
        // arrive.
        var first = viewModel.InstallSelectedCommand.ExecuteAsync(versions);
        viewModel.CancelInstallationCommand.Execute(null);
        var second = viewModel.InstallSelectedCommand.ExecuteAsync(versions);

        // Exactly one token means the installer was called only once, and that token must already
        // be cancelled.
        Assert.True(Assert.Single(installer.Tokens).IsCancellationRequested);
        // Completing the shared task as cancelled lets the first command finish, and the second
        // with it if it is waiting on the same run.
        installer.Pending.SetCanceled(installer.Tokens[0]);
        // The timeout turns a hung command into a test failure instead of a blocked run.
        await Task.WhenAll(first, second).WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(viewModel.IsInstalling);
    }

    /// <summary>
    /// An installer whose every install waits until the test ends it.
    /// </summary>
    private sealed class PendingInstaller : IVCRedistInstallationService
    {
        public List<CancellationToken> Tokens { get; } = [];

        /// <summary>
        /// Every call returns this one task, so a single completion ends every pending install at
        /// once.
        /// </summary>
        public TaskCompletionSource<InstallationResult> Pending { get; } = new();

        public Task<InstallationResult> InstallAsync(VCRedistVersion version, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
        {
            Tokens.Add(cancellationToken);
            return Pending.Task;
        }

        public Task<InstallationResult> RepairAsync(VCRedistVersion version, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();

        public Task<InstallationResult> InstallAllMissingAsync(IEnumerable<VCRedistVersion> versions, IProgress<InstallationTask>? progress = null, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();
    }
}
