/*
 * Installs a chosen set of versions one after another and reports the work to a UI through
 * observable properties and a growing list of task records. The install command adds one record
 * per version and routes each step message from the installation service into that record and into
 * the overall status. It stores its cancellation source in a field so the cancel command can
 * signal the running loop. IsInstalling stops runs from overlapping, and the install-missing
 * command keeps only versions not yet installed before taking the same install path.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using System.Collections.ObjectModel;
using VCRedistFix.Models;
using VCRedistFix.Services;
using TaskStatus = VCRedistFix.Models.TaskStatus;

namespace VCRedistFix.ViewModels;

public partial class InstallationViewModel : ObservableObject
{
    private readonly IVCRedistInstallationService _vcRedistInstaller;
    /// <summary>
    /// Holds a source only while a run is active, so the cancel command can reach that run's token;
    /// it is null at all other times.
    /// </summary>
    private CancellationTokenSource? _installCancellation;
    
    [ObservableProperty]
    private bool _isInstalling;
    
    [ObservableProperty]
    private int _overallProgress;
    
    [ObservableProperty]
    private string _currentOperation = string.Empty;
    
    [ObservableProperty]
    private string _currentVersion = string.Empty;
    
    /// <summary>
    /// Holds one record per version attempted, and records from earlier runs stay until ClearTasks
    /// empties the list.
    /// </summary>
    public ObservableCollection<InstallationTask> Tasks { get; } = new();
    
    public InstallationViewModel(IVCRedistInstallationService vcRedistInstaller)
    {
        _vcRedistInstaller = vcRedistInstaller;
    }
    
    [RelayCommand]
    private async Task InstallSelectedAsync(IEnumerable<VCRedistVersion> versions)
    {
        // Returns without doing anything on null or empty input, or while a run is already going.
        if (versions == null || !versions.Any() || IsInstalling)
            return;
        
        using var cancellation = new CancellationTokenSource();
        _installCancellation = cancellation;
        try
        {
            IsInstalling = true;
            // Taking a snapshot gives a fixed count for the percentage and enumerates the input
            // only once more.
            var versionList = versions.ToList();
            var total = versionList.Count;
            var completed = 0;
            
            foreach (var version in versionList)
            {
                var task = new InstallationTask
                {
                    DisplayName = version.DisplayName,
                    Action = InstallationAction.Install,
                    Status = TaskStatus.InProgress
                };
                
                Tasks.Add(task);
                CurrentVersion = version.DisplayName;
                CurrentOperation = "Installing...";
                
                // Each version gets its own reporter, so its step messages land on that version's
                // record.
                var progress = new Progress<string>(status =>
                {
                    task.CurrentStep = status;
                    CurrentOperation = status;
                });
                
                var result = await _vcRedistInstaller.InstallAsync(version, progress, cancellation.Token);
                
                task.Status = result.Success ? TaskStatus.Completed : TaskStatus.Failed;
                task.ProgressPercentage = 100;
                task.LogOutput = result.LogOutput;
                task.ErrorMessage = result.ErrorMessage;
                
                completed++;
                // Gives the integer percentage of versions finished, failures included: with three
                // versions it goes 33, 66, then 100.
                OverallProgress = (completed * 100) / total;
                
                Log.Information("Installation of {Version} completed: {Success}", 
                    version.DisplayName, result.Success);
            }
            
            CurrentOperation = "Installation completed";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Installation failed");
            CurrentOperation = $"Installation failed: {ex.Message}";
            // The package that threw is marked failed rather than left in progress.
            if (Tasks.LastOrDefault() is { Status: TaskStatus.InProgress } current)
            {
                current.Status = TaskStatus.Failed;
                current.ErrorMessage = ex.Message;
            }
        }
        finally
        {
            // Runs even after an exception or a cancellation, so the commands become usable again.
            _installCancellation = null;
            IsInstalling = false;
        }
    }
    
    [RelayCommand]
    private async Task InstallAllMissingAsync(IEnumerable<VCRedistVersion> versions)
    {
        if (versions == null || !versions.Any() || IsInstalling)
            return;
        
        var missingVersions = versions.Where(v => !v.IsInstalled).ToList();
        
        if (!missingVersions.Any())
        {
            CurrentOperation = "All versions are already installed";
            return;
        }
        
        // Calls the install method directly, and that method checks IsInstalling again.
        await InstallSelectedAsync(missingVersions);
    }
    
    [RelayCommand]
    private void CancelInstallation()
    {
        if (!IsInstalling)
            return;
        
        // The running loop stops and clears IsInstalling itself, so no second run starts beside it.
        CurrentOperation = "Cancelling...";
        _installCancellation?.Cancel();
    }
    
    [RelayCommand]
    private void ClearTasks()
    {
        // CurrentVersion is left as it was; only the list, the progress and the status text are
        // reset.
        Tasks.Clear();
        OverallProgress = 0;
        CurrentOperation = string.Empty;
    }
}
