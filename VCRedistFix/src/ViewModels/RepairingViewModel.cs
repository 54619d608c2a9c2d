/*
 * Runs a fixed chain of repair steps over the scan result handed to Initialize and reports
 * progress, status text and per-step outcomes through bindable properties. StartRepairAsync
 * awaits, in order, the Visual C++, .NET, DirectX, junk-file, system-file and UCRT steps. Each
 * step either skips to its fixed progress mark or runs its service and then updates the IsFixed
 * flags of the matching scan issues in place. The VC++, .NET and system-file steps also re-detect
 * after the command and store a RepairVerificationOutcome plus a summary line. Once every step has
 * run, only unfixed issues in the verification-required categories decide the final status and
 * whether RepairCompleted is raised.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VCRedistFix.Helpers;
using VCRedistFix.Models;
using VCRedistFix.Services;

namespace VCRedistFix.ViewModels;

public partial class RepairingViewModel : ObservableObject
{
    /// <summary>
    /// Injected services; _systemRepair serves the system-file repair, its rescan and SFC check,
    /// and the UCRT step.
    /// </summary>
    private readonly IDirectXService _directXService;
    private readonly ISystemRepairService _systemRepair;
    private readonly IVCRedistDetectionService _vcRedistDetectionService;
    private readonly IDotNetDetectionService _dotNetDetectionService;
    private readonly IDotNetRepairService _dotNetRepairService;
    private readonly IJunkFileCleanupService _junkFileCleanupService;
    /// <summary>
    /// Set by Initialize and changed in place by the steps: issue IsFixed flags, issue
    /// descriptions, VC++ version fields and the .NET detection data. Every step reads it with a
    /// null-forgiving operator, so StartRepairAsync checks it once before any step runs.
    /// </summary>
    private ScanResult? _scanResult;
    /// <summary>
    /// Backing field for RepairProgressPercent, which is written by hand and not generated.
    /// </summary>
    private int _repairProgressPercent;
    /// <summary>
    /// Kept apart from the verification list because the DirectX step does not build an outcome;
    /// BuildCompletionSummary appends it last.
    /// </summary>
    private string? _directXRepairMessage;
    /// <summary>
    /// One line per VC++, .NET or system-file outcome, in step order, filled by
    /// RecordVerificationMessage and joined by BuildCompletionSummary.
    /// </summary>
    private readonly List<string> _repairVerificationMessages = new();

    /// <summary>
    /// The toolkit generates a public RepairStatus property with change notification from this
    /// field, and likewise for the fields below.
    /// </summary>
    [ObservableProperty]
    private string _repairStatus = "准备开始修复";

    [ObservableProperty]
    private string _repairProgressText = "0%";

    /// <summary>
    /// The count of five matches the steps that lower it through SetProgress: VC++, .NET, DirectX,
    /// junk and system files. The UCRT step does not count.
    /// </summary>
    [ObservableProperty]
    private string _timeText = "剩余 5 项";

    /// <summary>
    /// Per-step status values used in this class are Pending, Skipped, InProgress, Verified,
    /// Completed and Failed.
    /// </summary>
    [ObservableProperty]
    private string _vcRepairStatus = "Pending";

    [ObservableProperty]
    private string _dotNetRepairStatus = "Pending";

    [ObservableProperty]
    private string _directXRepairStatus = "Pending";

    [ObservableProperty]
    private string _junkRepairStatus = "Pending";

    [ObservableProperty]
    private string _systemRepairStatus = "Pending";

    [ObservableProperty]
    private bool _systemRepairPerformed;

    [ObservableProperty]
    private string _currentAioOutput = string.Empty;

    [ObservableProperty]
    private string _junkCleanupSummaryText = "等待清理";

    /// <summary>
    /// Stays null when a step is skipped. Otherwise it holds either a failed-command outcome or the
    /// result of the re-detection.
    /// </summary>
    [ObservableProperty]
    private RepairVerificationOutcome? _vcRepairOutcome;

    [ObservableProperty]
    private RepairVerificationOutcome? _dotNetRepairOutcome;

    [ObservableProperty]
    private RepairVerificationOutcome? _systemRepairOutcome;

    public event EventHandler? RepairCompleted;

    /// <summary>
    /// True only when the .NET outcome passes CanMarkRepairComplete and carries RestartRequired.
    /// The policy check comes first, so the outcome is dereferenced only after the policy has
    /// accepted it.
    /// </summary>
    public bool NeedsRestart => RepairVerificationPolicy.CanMarkRepairComplete(DotNetRepairOutcome) && DotNetRepairOutcome!.RestartRequired;

    /// <summary>
    /// True when no issue in a verification-required category is left unfixed. A scan with no such
    /// issues gives true; a missing scan result gives false.
    /// </summary>
    public bool HasVerifiedRepairResult => _scanResult is not null &&
                                           !_scanResult.Issues.Where(IsVerificationRequiredIssue).Any(issue => !issue.IsFixed);

    /// <summary>
    /// Written by hand with SetProperty, which raises the change notification only when the value
    /// differs.
    /// </summary>
    public int RepairProgressPercent
    {
        get => _repairProgressPercent;
        set => SetProperty(ref _repairProgressPercent, value);
    }

    public RepairingViewModel(
        IDirectXService directXService,
        ISystemRepairService systemRepair,
        IVCRedistDetectionService vcRedistDetectionService,
        IDotNetDetectionService dotNetDetectionService,
        IDotNetRepairService dotNetRepairService,
        IJunkFileCleanupService junkFileCleanupService)
    {
        _directXService = directXService;
        _systemRepair = systemRepair;
        _vcRedistDetectionService = vcRedistDetectionService;
        _dotNetDetectionService = dotNetDetectionService;
        _dotNetRepairService = dotNetRepairService;
        _junkFileCleanupService = junkFileCleanupService;
    }

    /// <summary>
    /// Must be called before StartRepairAsync. The steps change the given object directly, so the
    /// caller sees the updated flags and descriptions.
    /// </summary>
    public void Initialize(ScanResult scanResult)
    {
        _scanResult = scanResult;
    }

    /// <summary>
    /// The toolkit generates a StartRepairCommand from this method for the view to bind to.
    /// </summary>
    [RelayCommand]
    public async Task StartRepairAsync()
    {
        // Runs before the null check, so even a run that has no scan result clears the previous
        // run's status, outcomes and messages.
        ResetState();

        try
        {
            if (_scanResult is null)
            {
                RepairStatus = "缺少扫描结果，无法开始修复。";
                return;
            }

            // Steps are awaited one after another, so their progress marks rise: 20, 40, 60, up to
            // 80, 95, then 100. An exception from any step, such as the missing AIO tool, skips
            // the remaining steps and goes to the outer catch.
            await RepairVcAsync();
            await RepairDotNetAsync();
            await RepairDirectXAsync();
            await RepairJunkAsync();
            await RepairSystemAsync();
            // The UCRT step sets no status or outcome, and its categories are not
            // verification-required, so it cannot change the result below.
            await RepairUcrtAsync();

            SetProgress(100, 0);
            // Reads the IsFixed flags the steps left behind. Junk and UCRT categories are not
            // verification-required, so they never count as unresolved.
            var unresolvedIssues = _scanResult.Issues
                .Where(IsVerificationRequiredIssue)
                .Where(issue => !issue.IsFixed)
                .ToList();
            RepairStatus = unresolvedIssues.Count > 0
                ? "修复流程已执行，部分项目未通过复检"
                : "修复完成，所有处理项均已复检确认";
            CurrentAioOutput = BuildCompletionSummary(unresolvedIssues);
            // The steps have changed the outcomes and IsFixed flags both computed properties read.
            OnPropertyChanged(nameof(NeedsRestart));
            OnPropertyChanged(nameof(HasVerifiedRepairResult));

            // When any issue is unresolved, the method returns without raising RepairCompleted,
            // and the view stays on the summary with the partial-result status.
            if (unresolvedIssues.Count > 0)
            {
                Serilog.Log.Warning("Repair commands finished, but {Count} issue(s) did not pass verification", unresolvedIssues.Count);
                return;
            }

            Serilog.Log.Information("Repair process completed and all required verification passed");
            // Waits half a second after the final status and summary are set, then raises
            // RepairCompleted. The event is raised only when every verification-required issue is
            // fixed.
            await Task.Delay(500);
            RepairCompleted?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Repair failed");
            RepairStatus = $"修复失败: {ex.Message}";
        }
    }

    /// <summary>
    /// Clears only this view model's state. The IsFixed flags and descriptions already written to
    /// the scan issues stay as the previous run left them.
    /// </summary>
    private void ResetState()
    {
        RepairProgressPercent = 0;
        RepairProgressText = "0%";
        TimeText = "剩余 5 项";
        RepairStatus = "准备开始修复";
        CurrentAioOutput = string.Empty;
        _directXRepairMessage = null;
        _repairVerificationMessages.Clear();
        SystemRepairPerformed = false;
        // Setting DotNetRepairOutcome to null also runs OnDotNetRepairOutcomeChanged. The explicit
        // notifications below still cover HasVerifiedRepairResult, which no generated hook raises.
        VcRepairOutcome = null;
        DotNetRepairOutcome = null;
        SystemRepairOutcome = null;
        OnPropertyChanged(nameof(NeedsRestart));
        OnPropertyChanged(nameof(HasVerifiedRepairResult));

        VcRepairStatus = "Pending";
        DotNetRepairStatus = "Pending";
        DirectXRepairStatus = "Pending";
        JunkRepairStatus = "Pending";
        SystemRepairStatus = "Pending";
        JunkCleanupSummaryText = "等待清理";
    }

    /// <summary>
    /// Decides on the scanned VC++ version list and not on issues. Any version that is not
    /// installed or not compliant triggers the AIO tool.
    /// </summary>
    private async Task RepairVcAsync()
    {
        var needsRepair = _scanResult!.VCRedistVersions.Any(v => !v.IsInstalled || !v.IsCompliant);
        if (!needsRepair)
        {
            VcRepairStatus = "Skipped";
            SetProgress(20, 4);
            return;
        }

        // Throws rather than recording a failure. StartRepairAsync's catch then stops the whole
        // run, so the later steps do not run.
        if (!AioRedistHelper.IsAioToolAvailable)
        {
            VcRepairStatus = "Failed";
            throw new InvalidOperationException("未找到 Visual C++ AIO 修复工具。");
        }

        RepairStatus = "正在修复 Visual C++ 运行库";
        CurrentAioOutput = "启动 Visual C++ 运行库修复工具...";
        VcRepairStatus = "InProgress";
        SetProgress(10, 5);

        // A Progress created here posts each message to the context it was created on. This lets
        // the handler set the bound CurrentAioOutput while the tool runs.
        var result = await AioRedistHelper.RepairAllAsync(new Progress<string>(message =>
        {
            CurrentAioOutput = message;
            Serilog.Log.Information("AIO: {Msg}", message);
        }));

        SetProgress(20, 4);

        // A failed command records an outcome with VerificationAttempted false and leaves the
        // issue flags untouched.
        if (!result.Success)
        {
            VcRepairOutcome = new RepairVerificationOutcome
            {
                CommandSucceeded = false,
                VerificationAttempted = false,
                Verified = false,
                CommandMessage = result.ErrorMessage ?? "Visual C++ repair command failed.",
                VerificationMessage = "The Visual C++ repair command did not complete, so verification was not run."
            };
            VcRepairStatus = "Failed";
            RecordVerificationMessage("VC++", VcRepairOutcome);
            return;
        }

        // Only a successful command leads to a rescan; the status becomes Verified only when the
        // policy accepts the rescan outcome.
        VcRepairOutcome = await VerifyVcRepairAsync();
        VcRepairStatus = RepairVerificationPolicy.CanMarkRepairComplete(VcRepairOutcome) ? "Verified" : "Failed";
        RecordVerificationMessage("VC++", VcRepairOutcome);
    }

    private async Task RepairDotNetAsync()
    {
        // Unlike the VC++ step, this one is driven by .NET issue categories in the scan.
        var needsRepair = _scanResult!.Issues.Any(issue =>
            issue.Category == IssueCategory.DotNetMissing ||
            issue.Category == IssueCategory.DotNetOutdated);

        if (!needsRepair)
        {
            DotNetRepairStatus = "Skipped";
            SetProgress(40, 3);
            return;
        }

        RepairStatus = "正在修复 .NET Framework";
        CurrentAioOutput = "启动 .NET Framework 修复流程...";
        DotNetRepairStatus = "InProgress";
        SetProgress(35, 4);

        var progress = new Progress<string>(message =>
        {
            CurrentAioOutput = message;
            Serilog.Log.Information(".NET: {Msg}", message);
        });

        var result = await _dotNetRepairService.RepairAsync(progress);
        SetProgress(40, 3);

        if (!result.Success)
        {
            DotNetRepairOutcome = new RepairVerificationOutcome
            {
                CommandSucceeded = false,
                VerificationAttempted = false,
                Verified = false,
                CommandMessage = result.ErrorMessage ?? ".NET Framework repair command failed.",
                VerificationMessage = "The .NET repair command did not complete, so verification was not run."
            };
            DotNetRepairStatus = "Failed";
            RecordVerificationMessage(".NET Framework", DotNetRepairOutcome);
            return;
        }

        // Passes the service's restart flag through so it survives into the outcome and so into
        // NeedsRestart.
        DotNetRepairOutcome = await VerifyDotNetRepairAsync(result.RestartRequired);
        DotNetRepairStatus = RepairVerificationPolicy.CanMarkRepairComplete(DotNetRepairOutcome) ? "Verified" : "Failed";
        RecordVerificationMessage(".NET Framework", DotNetRepairOutcome);
        // Replaces the last progress message with the verification result so the panel shows the
        // rescan verdict.
        CurrentAioOutput = DotNetRepairOutcome.VerificationMessage ?? string.Empty;
    }

    private async Task RepairDirectXAsync()
    {
        var directXIssues = _scanResult!.Issues.Where(issue =>
            issue.Category == IssueCategory.DirectXMissing ||
            issue.Category == IssueCategory.DirectXOutdated)
            .ToList();

        // With no DirectX issues, the status is set to Completed, not Skipped, and progress moves
        // straight to 60.
        if (directXIssues.Count == 0)
        {
            DirectXRepairStatus = "Completed";
            SetProgress(60, 2);
            return;
        }

        RepairStatus = "正在修复 DirectX 组件";
        CurrentAioOutput = "启动 DirectX 修复流程...";
        DirectXRepairStatus = "InProgress";
        SetProgress(50, 3);

        var result = await _directXService.RepairAsync();
        _directXRepairMessage = result.Message;
        // Flags are updated before the status is set. The status follows only result.Success, not
        // how many components stayed unresolved.
        ApplyDirectXVerification(result);
        DirectXRepairStatus = result.Success ? "Completed" : "Failed";
        SetProgress(60, 2);
        CurrentAioOutput = result.Message;
    }

    /// <summary>
    /// Maps DirectX issues to component names by removing the "DirectX " title prefix, e.g.
    /// "DirectX Audio" gives "Audio". Issues whose title lacks the prefix, or whose component was
    /// not checked, keep their current IsFixed value. A checked component is fixed unless the
    /// unresolved set names it. Both sets ignore case.
    /// </summary>
    private void ApplyDirectXVerification(DirectXRepairResult result)
    {
        var checkedNames = new HashSet<string>(result.CheckedComponentNames, StringComparer.OrdinalIgnoreCase);
        var unresolvedNames = new HashSet<string>(result.UnresolvedComponentNames, StringComparer.OrdinalIgnoreCase);

        foreach (var issue in _scanResult!.Issues.Where(issue =>
                     issue.Category is IssueCategory.DirectXMissing or IssueCategory.DirectXOutdated))
        {
            if (!issue.Title.StartsWith("DirectX ", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var componentName = issue.Title["DirectX ".Length..];
            if (!checkedNames.Contains(componentName))
            {
                continue;
            }

            issue.IsFixed = !unresolvedNames.Contains(componentName);
        }
    }

    private async Task RepairJunkAsync()
    {
        // The cleanup acts only on the snapshot taken by the scan. Without a snapshot, the step is
        // skipped and progress jumps to 80.
        if (_scanResult!.JunkFileSnapshot is not { } snapshot)
        {
            JunkRepairStatus = "Skipped";
            JunkCleanupSummaryText = "跳过：本次扫描没有可用的垃圾文件快照";
            CurrentAioOutput = JunkCleanupSummaryText;
            SetProgress(80, 1);
            return;
        }

        RepairStatus = "正在清理垃圾文件";
        JunkRepairStatus = "InProgress";
        JunkCleanupSummaryText = "正在校验本次扫描的垃圾文件明细...";
        CurrentAioOutput = JunkCleanupSummaryText;
        SetProgress(62, 2);

        // Maps cleanup progress into the 60–80 band. For example, 1 of 4 items gives 60 + round(1
        // × 20 / 4) = 65; a total of zero or less gives 80. Math.Min keeps the bar from going past
        // 80.
        var progress = new Progress<JunkFileCleanupProgress>(update =>
        {
            var percent = update.TotalCount <= 0
                ? 80
                : 60 + (int)Math.Round(update.CompletedCount * 20d / update.TotalCount);
            JunkCleanupSummaryText = update.Message;
            // When a path is present, only its file name is shown under the message.
            CurrentAioOutput = string.IsNullOrWhiteSpace(update.CurrentPath)
                ? update.Message
                : $"{update.Message}\n{Path.GetFileName(update.CurrentPath)}";
            SetProgress(Math.Min(80, percent), 1);
        });

        JunkFileCleanupResult result;
        // Exceptions are caught here so a junk-cleanup failure marks only this step Failed and the
        // later repairs still run.
        try
        {
            result = await _junkFileCleanupService.CleanAsync(snapshot, progress);
        }
        catch (Exception exception)
        {
            JunkRepairStatus = "Failed";
            JunkCleanupSummaryText = $"垃圾文件步骤失败：{exception.Message}；已继续后续修复";
            CurrentAioOutput = JunkCleanupSummaryText;
            SetProgress(80, 1);
            return;
        }

        // Failures take precedence over the not-queued state. A result with neither is Completed.
        JunkRepairStatus = result.HasFailures
            ? "Failed"
            : result.WasNotQueued
                ? "Skipped"
                : "Completed";
        JunkCleanupSummaryText = BuildJunkCleanupSummary(result);
        CurrentAioOutput = JunkCleanupSummaryText;
        SetProgress(80, 1);
    }

    /// <summary>
    /// Builds one line of counts, then adds the not-queued part when there is a count or a reason.
    /// A default reason is used when the reason is null. At most three failure entries follow, each
    /// a file name with its reason if present.
    /// </summary>
    private static string BuildJunkCleanupSummary(JunkFileCleanupResult result)
    {
        var summary = $"垃圾文件：成功 {result.SuccessfulCount}，失败 {result.FailedCount}，跳过 {result.SkippedCount}";
        if (result.NotQueuedCount > 0 || !string.IsNullOrWhiteSpace(result.NotQueuedReason))
        {
            summary += $"；未入队 {result.NotQueuedCount}（{result.NotQueuedReason ?? "未满足清理硬门槛"}）";
        }

        var failures = result.Failures
            .Select(item => string.IsNullOrWhiteSpace(item.Reason)
                ? Path.GetFileName(item.Path)
                : $"{Path.GetFileName(item.Path)}：{item.Reason}")
            .Where(reason => !string.IsNullOrWhiteSpace(reason))
            .Take(3)
            .ToArray();
        if (failures.Length > 0)
        {
            summary += $"；失败原因：{string.Join("；", failures)}";
        }

        return summary;
    }

    private async Task RepairSystemAsync()
    {
        // DLL and system-file issue categories share this one DISM/SFC step, which
        // IsSystemFileIssue also covers.
        var needsRepair = _scanResult!.Issues.Any(issue =>
            issue.Category == IssueCategory.DllMissing ||
            issue.Category == IssueCategory.DllCorrupt ||
            issue.Category == IssueCategory.SystemFileCorrupt);

        if (!needsRepair)
        {
            SystemRepairStatus = "Skipped";
            SetProgress(95, 0);
            return;
        }

        RepairStatus = "正在修复系统文件";
        CurrentAioOutput = "启动 DISM / SFC 系统修复...";
        SystemRepairStatus = "InProgress";
        SetProgress(85, 1);

        // The performed flag is stored even when the command fails, so the view can tell a run
        // that was attempted from one that was skipped.
        var (success, performed) = await _systemRepair.RepairSystemFilesAsync();
        SystemRepairPerformed = performed;
        SetProgress(95, 0);

        if (!success)
        {
            SystemRepairOutcome = new RepairVerificationOutcome
            {
                CommandSucceeded = false,
                VerificationAttempted = false,
                Verified = false,
                CommandMessage = "DISM/SFC repair command failed.",
                VerificationMessage = "The system-file repair command did not complete, so verification was not run."
            };
            SystemRepairStatus = "Failed";
            RecordVerificationMessage("系统文件", SystemRepairOutcome);
            return;
        }

        SystemRepairOutcome = await VerifySystemRepairAsync();
        SystemRepairStatus = RepairVerificationPolicy.CanMarkRepairComplete(SystemRepairOutcome) ? "Verified" : "Failed";
        RecordVerificationMessage("系统文件", SystemRepairOutcome);
    }

    /// <summary>
    /// Runs only when UCRT issues exist. It leaves the step statuses and progress unchanged and
    /// ignores the service result.
    /// </summary>
    private async Task RepairUcrtAsync()
    {
        var needsRepair = _scanResult!.Issues.Any(issue =>
            issue.Category == IssueCategory.UcrtMissing ||
            issue.Category == IssueCategory.UcrtOutdated);

        if (!needsRepair)
        {
            return;
        }

        RepairStatus = "正在修复 UCRT";
        CurrentAioOutput = "启动 UCRT 修复流程...";
        await _systemRepair.RepairUcrtAsync();
    }

    /// <summary>
    /// Updates the percent, the text and the remaining-item label together. A remaining count of
    /// zero or less shows the near-completion text instead of a count.
    /// </summary>
    private void SetProgress(int percent, int remainingSteps)
    {
        RepairProgressPercent = percent;
        RepairProgressText = $"{percent}%";
        TimeText = remainingSteps <= 0 ? "即将完成" : $"剩余 {remainingSteps} 项";
    }

    /// <summary>
    /// Re-detects installed runtimes and checks each originally failing version, matched by year
    /// and architecture. A match counts only when it is both installed and compliant; no match
    /// counts as unresolved. Errors during detection are caught and turned into an unverified
    /// outcome, so they do not abort the run.
    /// </summary>
    private async Task<RepairVerificationOutcome> VerifyVcRepairAsync()
    {
        try
        {
            var detectedVersions = await _vcRedistDetectionService.DetectInstalledVersionsAsync();
            var unresolved = new List<string>();

            foreach (var scannedVersion in _scanResult!.VCRedistVersions.Where(version => !version.IsInstalled || !version.IsCompliant))
            {
                var detectedVersion = detectedVersions.FirstOrDefault(version =>
                    version.Year == scannedVersion.Year && version.Architecture == scannedVersion.Architecture);
                var verified = detectedVersion is { IsInstalled: true, IsCompliant: true };

                // Sets the per-version issue flag first; the block below may then clear every VC++
                // issue.
                UpdateVcIssueVerification(scannedVersion, detectedVersion, verified);

                if (!verified)
                {
                    // Uses the same "VC++ {year} {architecture}" form as the issue titles, so the
                    // message names the issues that failed.
                    unresolved.Add($"VC++ {(int)scannedVersion.Year} {scannedVersion.Architecture}");
                }
            }

            // One unresolved version marks every VC++ issue unfixed with the shared reason. For
            // example, if 2015 x64 passes and 2013 x86 does not, both issues end up unfixed.
            if (unresolved.Count > 0)
            {
                MarkIssuesUnverified(
                    issue => issue.Category is IssueCategory.VCRedistMissing or IssueCategory.VCRedistOutdated,
                    $"Visual C++ rescan still reports: {string.Join(", ", unresolved)}.");
            }

            return new RepairVerificationOutcome
            {
                CommandSucceeded = true,
                VerificationAttempted = true,
                Verified = unresolved.Count == 0,
                CommandMessage = "Visual C++ installer completed with exit code 0.",
                VerificationMessage = unresolved.Count == 0
                    ? "Visual C++ rescan confirmed all originally missing or outdated runtimes are installed and compliant."
                    : $"Visual C++ rescan still reports: {string.Join(", ", unresolved)}."
            };
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Visual C++ verification failed");
            MarkIssuesUnverified(
                issue => issue.Category is IssueCategory.VCRedistMissing or IssueCategory.VCRedistOutdated,
                $"Visual C++ rescan could not complete: {ex.Message}");
            return new RepairVerificationOutcome
            {
                CommandSucceeded = true,
                VerificationAttempted = true,
                Verified = false,
                CommandMessage = "Visual C++ installer completed with exit code 0.",
                VerificationMessage = $"Visual C++ rescan failed: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Like the VC++ check, but it writes the fresh detection back into the scan result. The
    /// restart flag from the repair command is carried into every outcome, including unavailable
    /// detection and exceptions.
    /// </summary>
    private async Task<RepairVerificationOutcome> VerifyDotNetRepairAsync(bool restartRequired)
    {
        try
        {
            var detection = await _dotNetDetectionService.DetectAsync();
            // When detection is unavailable, all .NET issues are marked unfixed with its reason,
            // or a default reason if none is given, and the stored scan data is left unchanged.
            if (!detection.IsAvailable)
            {
                var unavailableReason = detection.UnavailableReason ?? ".NET Framework 检测不可用。";
                MarkIssuesUnverified(
                    issue => issue.Category is IssueCategory.DotNetMissing or IssueCategory.DotNetOutdated,
                    unavailableReason);
                return new RepairVerificationOutcome
                {
                    CommandSucceeded = true,
                    VerificationAttempted = true,
                    Verified = false,
                    RestartRequired = restartRequired,
                    CommandMessage = ".NET Framework repair command completed successfully.",
                    VerificationMessage = unavailableReason
                };
            }

            var versions = detection.Versions;
            // Replaces the scan's .NET data so later readers of the scan see the rescan's state.
            _scanResult!.DotNetVersions = versions;
            _scanResult.DotNetDetection = detection;
            var unresolved = new List<string>();

            foreach (var issue in _scanResult.Issues.Where(issue =>
                         issue.Category is IssueCategory.DotNetMissing or IssueCategory.DotNetOutdated))
            {
                // Whether an issue is resolved is decided by DotNetRuntimeHelper against the fresh
                // versions.
                var resolved = DotNetRuntimeHelper.IsIssueResolved(issue, versions);
                issue.IsFixed = resolved;
                if (!resolved)
                {
                    unresolved.Add(issue.AffectedComponent);
                }
            }

            // As with VC++, one unresolved component clears every .NET issue. The component names
            // in the message are listed once each, ignoring case.
            if (unresolved.Count > 0)
            {
                MarkIssuesUnverified(
                    issue => issue.Category is IssueCategory.DotNetMissing or IssueCategory.DotNetOutdated,
                    $".NET Framework rescan still reports: {string.Join(", ", unresolved.Distinct(StringComparer.OrdinalIgnoreCase))}.");
            }

            return new RepairVerificationOutcome
            {
                CommandSucceeded = true,
                VerificationAttempted = true,
                Verified = unresolved.Count == 0,
                RestartRequired = restartRequired,
                CommandMessage = ".NET Framework repair command completed successfully.",
                VerificationMessage = unresolved.Count == 0
                    ? ".NET Framework rescan confirmed all originally detected issues are resolved."
                    : $".NET Framework rescan still reports: {string.Join(", ", unresolved.Distinct(StringComparer.OrdinalIgnoreCase))}."
            };
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, ".NET Framework verification failed");
            MarkIssuesUnverified(
                issue => issue.Category is IssueCategory.DotNetMissing or IssueCategory.DotNetOutdated,
                $".NET Framework rescan could not complete: {ex.Message}");
            return new RepairVerificationOutcome
            {
                CommandSucceeded = true,
                VerificationAttempted = true,
                Verified = false,
                RestartRequired = restartRequired,
                CommandMessage = ".NET Framework repair command completed successfully.",
                VerificationMessage = $".NET Framework rescan failed: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Runs the issue rescan and the SFC verification one after the other. Corrupt system-file
    /// issues are judged by the SFC result alone. DLL issues pass when the rescan no longer reports
    /// the same category and component, ignoring case.
    /// </summary>
    private async Task<RepairVerificationOutcome> VerifySystemRepairAsync()
    {
        try
        {
            var currentIssues = await _systemRepair.ScanForIssuesAsync();
            var sfcOutcome = await _systemRepair.VerifySystemFilesAsync();
            var unresolved = new List<string>();

            foreach (var issue in _scanResult!.Issues.Where(IsSystemFileIssue))
            {
                var verified = issue.Category == IssueCategory.SystemFileCorrupt
                    ? sfcOutcome.Verified
                    : !currentIssues.Any(currentIssue =>
                        currentIssue.Category == issue.Category &&
                        string.Equals(
                            currentIssue.AffectedComponent,
                            issue.AffectedComponent,
                            StringComparison.OrdinalIgnoreCase));

                // Flags are set issue by issue; only the exception path below clears all system
                // issues at once.
                issue.IsFixed = verified;
                if (!verified)
                {
                    unresolved.Add(issue.AffectedComponent);
                    // The SFC message is added to every unverified issue, DLL ones included.
                    AddVerificationReason(issue, sfcOutcome.VerificationMessage);
                }
            }

            var message = unresolved.Count == 0
                ? "System-file rescan and SFC verification confirmed all originally detected issues are resolved."
                : $"System-file verification did not pass for: {string.Join(", ", unresolved.Distinct(StringComparer.OrdinalIgnoreCase))}. {sfcOutcome.VerificationMessage}";

            return new RepairVerificationOutcome
            {
                CommandSucceeded = true,
                VerificationAttempted = true,
                Verified = unresolved.Count == 0,
                CommandMessage = "DISM/SFC repair command completed successfully.",
                VerificationMessage = message
            };
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "System-file verification failed");
            MarkIssuesUnverified(IsSystemFileIssue, $"System-file rescan could not complete: {ex.Message}");
            return new RepairVerificationOutcome
            {
                CommandSucceeded = true,
                VerificationAttempted = true,
                Verified = false,
                CommandMessage = "DISM/SFC repair command completed successfully.",
                VerificationMessage = $"System-file rescan failed: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Copies the detected fields onto the scanned version so the scan shows post-repair data. The
    /// flag is then set on issues whose title equals the version label, ignoring case. The category
    /// pattern binds before &amp;&amp;, so both the category and the title must match.
    /// </summary>
    private void UpdateVcIssueVerification(VCRedistVersion scannedVersion, VCRedistVersion? detectedVersion, bool verified)
    {
        if (detectedVersion is not null)
        {
            scannedVersion.InstalledVersion = detectedVersion.InstalledVersion;
            scannedVersion.Status = detectedVersion.Status;
            scannedVersion.InstallDate = detectedVersion.InstallDate;
            scannedVersion.InstallLocation = detectedVersion.InstallLocation;
        }

        var issueTitle = $"VC++ {(int)scannedVersion.Year} {scannedVersion.Architecture}";
        foreach (var issue in _scanResult!.Issues.Where(issue =>
                     issue.Category is IssueCategory.VCRedistMissing or IssueCategory.VCRedistOutdated &&
                     string.Equals(issue.Title, issueTitle, StringComparison.OrdinalIgnoreCase)))
        {
            issue.IsFixed = verified;
        }
    }

    /// <summary>
    /// Forces IsFixed false on matching issues and adds the reason to each description.
    /// </summary>
    private void MarkIssuesUnverified(Func<SystemIssue, bool> predicate, string reason)
    {
        foreach (var issue in _scanResult!.Issues.Where(predicate))
        {
            issue.IsFixed = false;
            AddVerificationReason(issue, reason);
        }
    }

    /// <summary>
    /// Skips a blank reason and any reason already present, by ordinal match, so repeated runs do
    /// not stack the same text. An empty description takes the reason as-is; otherwise it gets a
    /// new line starting "Verification: ".
    /// </summary>
    private static void AddVerificationReason(SystemIssue issue, string reason)
    {
        if (string.IsNullOrWhiteSpace(reason) ||
            issue.Description.Contains(reason, StringComparison.Ordinal))
        {
            return;
        }

        issue.Description = string.IsNullOrWhiteSpace(issue.Description)
            ? reason
            : issue.Description + Environment.NewLine + "Verification: " + reason;
    }

    /// <summary>
    /// Produces lines such as "VC++: command failed. " followed by the outcome's verification
    /// message.
    /// </summary>
    private void RecordVerificationMessage(string component, RepairVerificationOutcome outcome)
    {
        _repairVerificationMessages.Add($"{component}: command {(outcome.CommandSucceeded ? "succeeded" : "failed")}. {outcome.VerificationMessage}");
    }

    /// <summary>
    /// Lists the recorded verification lines, or a single fallback line when none exist. The
    /// DirectX message and the distinct unresolved issue titles follow, ignoring case, all joined
    /// with new lines.
    /// </summary>
    private string BuildCompletionSummary(IReadOnlyCollection<SystemIssue> unresolvedIssues)
    {
        var lines = _repairVerificationMessages.Count > 0
            ? new List<string>(_repairVerificationMessages)
            : ["No repair commands were required for this scan."];
        if (_directXRepairMessage is not null)
        {
            lines.Add("DirectX: " + _directXRepairMessage);
        }

        if (unresolvedIssues.Count > 0)
        {
            lines.Add("Unresolved after verification: " + string.Join(", ", unresolvedIssues.Select(issue => issue.Title).Distinct(StringComparer.OrdinalIgnoreCase)));
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// The categories whose IsFixed state decides completion; UCRT and junk issues are left out.
    /// </summary>
    private static bool IsVerificationRequiredIssue(SystemIssue issue) =>
        issue.Category is
            IssueCategory.VCRedistMissing or
            IssueCategory.VCRedistOutdated or
            IssueCategory.DotNetMissing or
            IssueCategory.DotNetOutdated or
            IssueCategory.DirectXMissing or
            IssueCategory.DirectXOutdated or
            IssueCategory.DllMissing or
            IssueCategory.DllCorrupt or
            IssueCategory.SystemFileCorrupt;

    private static bool IsSystemFileIssue(SystemIssue issue) =>
        issue.Category is IssueCategory.DllMissing or IssueCategory.DllCorrupt or IssueCategory.SystemFileCorrupt;

    /// <summary>
    /// Hook the toolkit calls after DotNetRepairOutcome changes. It keeps NeedsRestart notified
    /// whenever the .NET outcome is set or cleared.
    /// </summary>
    partial void OnDotNetRepairOutcomeChanged(RepairVerificationOutcome? value) => OnPropertyChanged(nameof(NeedsRestart));
}
