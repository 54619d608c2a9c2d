/*
 * Shows the results of a finished scan and runs repairs on them. SetScanResult copies a
 * ScanResult's versions and issues into observable collections that the view binds to. The three
 * repair commands share one IsRepairing flag, so only one repair runs at a time. Each command
 * first asks the authorization flow and then hands the work to the repair service, which streams
 * its progress text into RepairStatus.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using VCRedistFix.Models;
using VCRedistFix.Services;

namespace VCRedistFix.ViewModels;

public partial class ScanResultsViewModel : ObservableObject
{
    private readonly ISystemRepairService _systemRepair;
    private readonly IAuthorizationFlowService _authorizationFlowService;

    public ObservableCollection<VCRedistVersion> VCRedistVersions { get; } = new();
    public ObservableCollection<SystemIssue> Issues { get; } = new();
    public ObservableCollection<InstallationTask> RepairTasks { get; } = new();

    [ObservableProperty]
    private ScanResult? _scanResult;

    [ObservableProperty]
    private bool _isRepairing;

    [ObservableProperty]
    private string _repairStatus = string.Empty;

    public ScanResultsViewModel(ISystemRepairService systemRepair, IAuthorizationFlowService authorizationFlowService)
    {
        _systemRepair = systemRepair;
        _authorizationFlowService = authorizationFlowService;
    }

    /// <summary>
    /// Replaces the collections rather than merging, since both are cleared before copying, so a
    /// second call leaves only the second result's items on screen.
    /// </summary>
    public void SetScanResult(ScanResult result)
    {
        ScanResult = result;
        VCRedistVersions.Clear();
        foreach (var version in result.VCRedistVersions)
        {
            VCRedistVersions.Add(version);
        }

        Issues.Clear();
        foreach (var issue in result.Issues)
        {
            Issues.Add(issue);
        }
    }

    [RelayCommand]
    private async Task RepairSelectedAsync(SystemIssue issue)
    {
        // A null argument or a repair already in progress makes the command return without doing
        // anything.
        if (issue == null || IsRepairing) return;

        // IsRepairing is set before authorization is asked, so while the prompt is open no other
        // repair command passes the guard; a refusal clears it again.
        IsRepairing = true;
        // Owner is null when there is no current application or main window, and it is passed on
        // as-is.
        var owner = System.Windows.Application.Current?.MainWindow;
        if (!await _authorizationFlowService.EnsureAuthorizedAsync(owner))
        {
            Log.Information("[SCAN RESULTS] Repair cancelled because device is not authorized");
            IsRepairing = false;
            return;
        }

        try
        {
            RepairStatus = $"Repairing: {issue.Title}";

            // Progress<string> posts each report to the synchronization context captured when it
            // is constructed. Because it is created inside the command, status updates from the
            // service reach RepairStatus on that context.
            var success = await _systemRepair.ExecuteRepairAsync(issue, new Progress<string>(s => RepairStatus = s));
            if (success)
            {
                // The flag is set on the same SystemIssue object held in Issues, so RepairAll
                // later skips it.
                issue.IsFixed = true;
                RepairStatus = "Repair completed successfully";
            }
            else
            {
                RepairStatus = "Repair failed";
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Repair failed for issue: {Title}", issue.Title);
            RepairStatus = $"Repair failed: {ex.Message}";
        }
        finally
        {
            IsRepairing = false;
        }
    }

    [RelayCommand]
    private async Task RepairAllAsync()
    {
        if (Issues.Count == 0 || IsRepairing) return;

        IsRepairing = true;
        var owner = System.Windows.Application.Current?.MainWindow;
        if (!await _authorizationFlowService.EnsureAuthorizedAsync(owner))
        {
            Log.Information("[SCAN RESULTS] Repair all cancelled because device is not authorized");
            IsRepairing = false;
            return;
        }

        try
        {
            var fixedCount = 0;
            // Repairs run one after another in collection order, and issues already fixed or with
            // no SuggestedFix are skipped.
            foreach (var issue in Issues.Where(i => !i.IsFixed && i.SuggestedFix != null))
            {
                RepairStatus = $"Repairing: {issue.Title}";
                var success = await _systemRepair.ExecuteRepairAsync(issue, new Progress<string>(s => RepairStatus = s));
                if (success)
                {
                    issue.IsFixed = true;
                    fixedCount++;
                }
            }

            // The denominator is the whole Issues count, including skipped items; for example, 5
            // issues with 2 already fixed, 1 lacking a fix and 2 repaired now shows 2/5.
            RepairStatus = $"Repair completed: {fixedCount}/{Issues.Count} issues fixed";
        }
        catch (Exception ex)
        {
            // An exception from any issue ends the loop; issues repaired before it keep IsFixed
            // set.
            Log.Error(ex, "Repair all failed");
            RepairStatus = $"Repair failed: {ex.Message}";
        }
        finally
        {
            IsRepairing = false;
        }
    }

    [RelayCommand]
    private async Task FixVcRedistAsync(VCRedistVersion version)
    {
        if (version == null || IsRepairing) return;

        IsRepairing = true;
        var owner = System.Windows.Application.Current?.MainWindow;
        if (!await _authorizationFlowService.EnsureAuthorizedAsync(owner))
        {
            Log.Information("[SCAN RESULTS] VC redist fix cancelled because device is not authorized");
            IsRepairing = false;
            return;
        }

        try
        {
            RepairStatus = $"Fixing: {version.DisplayName}";

            // A temporary issue is built from the version and is not added to Issues. Missing maps
            // to MissingComponent with an install fix, and any other status maps to CorruptedFile
            // with an update fix.
            var issue = new SystemIssue
            {
                Category = version.Status == InstallationStatus.Missing
                    ? IssueCategory.MissingComponent
                    : IssueCategory.CorruptedFile,
                Title = version.DisplayName,
                SuggestedFix = version.Status == InstallationStatus.Missing
                    ? "Install VC++ Runtime"
                    : "Update VC++ Runtime"
            };

            var success = await _systemRepair.ExecuteRepairAsync(issue, new Progress<string>(s => RepairStatus = s));
            RepairStatus = success ? "Fix completed" : "Fix failed";
        }
        finally
        {
            // The flag is cleared whether the repair returns or throws; there is no catch here, so
            // an exception goes on to the command's caller.
            IsRepairing = false;
        }
    }
}
