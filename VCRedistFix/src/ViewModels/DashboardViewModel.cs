/*
 * Runs a staged system scan for the dashboard and shows, for each category tile, how many issues
 * it found. Two paths fill the same state. LoadScanResultsAsync calls every detector, then builds
 * all tiles at once through UpdateCoverage. RunDashboardRescanAsync walks eleven stages in fixed
 * order through RunDashboardStageAsync, animating the counts and appending deduplicated issues as
 * each stage ends. Three dictionaries keyed by coverage name hold the issues, count and scan
 * status that the result panel shows for the selected tile, and UpdateResultPanelIssues rebuilds
 * that panel after any selection or data change. RepairAll first requires a finished dependency
 * download and then authorization, and only then raises RepairingViewRequested.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VCRedistFix.Helpers;
using VCRedistFix.Models;
using VCRedistFix.Services;

namespace VCRedistFix.ViewModels;

public partial class DashboardViewModel : ObservableObject
{
    /// <summary>
    /// Detection services are stored once by the constructor. Both scan paths call them directly,
    /// and they are never reassigned.
    /// </summary>
    private readonly IVCRedistDetectionService _vcRedistDetection;
    private readonly IDotNetDetectionService _dotNetDetection;
    private readonly IDirectXService _directXService;
    private readonly IDllScannerService _dllScanner;
    private readonly IUcrtService _ucrtService;
    private readonly ISystemInsightsService _systemInsightsService;
    private readonly IAuthorizationFlowService _authorizationFlowService;
    /// <summary>
    /// True only while the download overlay is open. It makes a second call return at once, and
    /// UpdateRepairActionAvailability reads it to disable both repair actions meanwhile.
    /// </summary>
    private bool _isDependencyDownloadInProgress;
    /// <summary>
    /// Set only after the overlay's run returns without throwing. ResetRepairActionState clears it
    /// at the start of every load or rescan, and CanRunRepairAll requires it.
    /// </summary>
    private bool _hasCompletedDependencyDownload;

    /// <summary>
    /// Positions in CoverageItemDefinitions and ScanCoverageItems. Rescan stages pass these same
    /// numbers as stage indices, so each constant must match the order of the tuple array below or
    /// tiles and stages go to the wrong slot.
    /// </summary>
    private const int OverviewCoverageIndex = 0;
    private const int ApplicationCrashCoverageIndex = 1;
    private const int SystemErrorCoverageIndex = 2;
    private const int RegistryCoverageIndex = 3;
    private const int JunkCoverageIndex = 4;
    private const int NetworkCoverageIndex = 5;
    private const int DllCoverageIndex = 6;
    private const int RuntimeCoverageIndex = 7;
    private const int DirectXCoverageIndex = 8;
    private const int CppCoverageIndex = 9;
    private const int DotNetCoverageIndex = 10;
    private const int ErrorCodeCoverageIndex = 11;
    /// <summary>
    /// Divisor for the progress percentage. With stages 1 through 11, stage 1 goes from 0% to 9%
    /// and stage 11 goes from 91% to 100%.
    /// </summary>
    private const int DashboardRescanStageCount = 11;
    /// <summary>
    /// Count animations cap at this many frames. A jump of 100 is drawn in 14 frames about 55 ms
    /// apart, while a jump of 3 takes only 3 frames.
    /// </summary>
    private const int CountAnimationFrameDelayMs = 55;
    private const int CountAnimationMaxFrames = 14;
    /// <summary>
    /// Fixed pause added after every count animation, including one where nothing changed.
    /// </summary>
    private const int StageTransitionDelayMs = 120;
    /// <summary>
    /// Pause after each newly appended issue during a rescan. Duplicates that only replace an
    /// existing entry skip it.
    /// </summary>
    private const int IssueAppendDelayMs = 45;
    /// <summary>
    /// Template for the twelve tiles. The Name of each tuple is the same string used as the preview
    /// dictionary key, the selection value and the FilterResultPanelIssues case, so a tile's
    /// identity is its display name.
    /// </summary>
    private static readonly (string Glyph, string Name)[] CoverageItemDefinitions =
    [
        ("\uE946", OverviewCoverageName),
        ("\uE7BA", ApplicationCrashCoverageName),
        ("\uE7BA", SystemErrorCoverageName),
        ("\uED0C", RegistryCoverageName),
        ("\uE74D", JunkCoverageName),
        ("\uE774", NetworkCoverageName),
        ("\uE943", DllCoverageName),
        ("\uE7BA", RuntimeCoverageName),
        ("\uE7F4", DirectXCoverageName),
        ("\uE8F1", CppCoverageName),
        ("\uE8D2", DotNetCoverageName),
        ("\uEA39", ErrorCodeCoverageName)
    ];
    /// <summary>
    /// These names are identity keys as well as labels. Selection, preview lookups and filters
    /// compare them with ordinal equality, so an edit here changes the key everywhere it is used.
    /// </summary>
    private const string OverviewCoverageName = "概要";
    private const string ApplicationCrashCoverageName = "应用程序崩溃扫描";
    private const string SystemErrorCoverageName = "系统错误扫描";
    private const string RegistryCoverageName = "注册表错误扫描";
    private const string JunkCoverageName = "垃圾文件扫描";
    private const string NetworkCoverageName = "网络异常";
    private const string DllCoverageName = "系统DLL扫描";
    private const string RuntimeCoverageName = "运行库扫描";
    private const string DirectXCoverageName = "DirectX扫描";
    private const string CppCoverageName = "C++扫描";
    private const string DotNetCoverageName = ".NET扫描";
    private const string ErrorCodeCoverageName = "错误代码扫描";
    /// <summary>
    /// Per-category issues kept by SetScanPreviewIssues. An entry exists only when the category had
    /// a positive count, a non-completed status, or junk summary rows. When present, it replaces
    /// the general Issues list as the source for the result panel.
    /// </summary>
    private readonly Dictionary<string, List<SystemIssue>> _scanPreviewIssues = new(StringComparer.Ordinal);
    /// <summary>
    /// Count shown for a category that has a preview entry. It can differ from the number of listed
    /// rows, because ResultIssueCount prefers this value over the filtered list length.
    /// </summary>
    private readonly Dictionary<string, int> _scanPreviewCounts = new(StringComparer.Ordinal);
    /// <summary>
    /// Full details per category, read by SelectedScanStatus and UpdateSystemStatus. A category
    /// with no entry counts as Completed.
    /// </summary>
    private readonly Dictionary<string, SystemInsightDetails> _scanPreviewDetails = new(StringComparer.Ordinal);

    [ObservableProperty]
    private bool _isRepairing;

    /// <summary>
    /// Recomputed only by UpdateRepairActionAvailability and cleared by ResetRepairActionState.
    /// </summary>
    [ObservableProperty]
    private bool _canDownloadDependencies;

    [ObservableProperty]
    private bool _canRunRepairAll;

    /// <summary>
    /// Null while a rescan runs and after a failed rescan. RepairAll returns at once while it is
    /// null.
    /// </summary>
    [ObservableProperty]
    private ScanResult? _lastScanResult;

    [ObservableProperty]
    private bool _isScanning;

    [ObservableProperty]
    private string _scanStatus = "等待扫描";

    [ObservableProperty]
    private int _scanProgressPercent;

    [ObservableProperty]
    private bool _hasScanResults;

    [ObservableProperty]
    private bool _isEnvironmentNormal;

    [ObservableProperty]
    private string _currentScanPhase = string.Empty;

    [ObservableProperty]
    private string _lastScanTime = "尚未扫描";

    [ObservableProperty]
    private string _systemStatusText = "尚未检测";

    [ObservableProperty]
    private int _vcInstalledCount;

    [ObservableProperty]
    private int _dotNetInstalledCount;

    [ObservableProperty]
    private int _directXInstalledCount;

    /// <summary>
    /// During a rescan it follows the length of Issues as issues are appended. After a load it is
    /// set from TotalIssues. Insight counts such as crashes reach the overview tile but not this
    /// value.
    /// </summary>
    [ObservableProperty]
    private int _issuesFoundCount;

    /// <summary>
    /// Mirrors the overview tile's number. Only SetCoverageItemValue writes it, for the overview
    /// index, and its change handler re-evaluates repair availability.
    /// </summary>
    [ObservableProperty]
    private int _dashboardTotalIssueCount;

    [ObservableProperty]
    private JunkFileScanSnapshot? _junkFileSnapshot;

    /// <summary>
    /// Raised again by OnScanProgressPercentChanged and OnIsScanningChanged.
    /// </summary>
    public string DashboardScanProgressText => $"异常扫描中（{ScanProgressPercent}%）";

    public string DashboardScanActionText => $"扫描中（{ScanProgressPercent}%）";

    public ObservableCollection<ScanCoverageItem> ScanCoverageItems { get; } = [];

    public ObservableCollection<VCRedistVersion> VCRedistVersions { get; } = [];

    public ObservableCollection<DotNetVersion> DotNetVersions { get; } = [];

    public ObservableCollection<DirectXComponent> DirectXComponents { get; } = [];

    public ObservableCollection<SystemIssue> Issues { get; } = [];

    public ObservableCollection<SystemIssue> ResultIssues { get; } = [];

    /// <summary>
    /// Starts on the runtime tile. Each rescan stage moves it, and the rescan leaves it on the
    /// error-code tile.
    /// </summary>
    [ObservableProperty]
    private string _selectedCoverageName = RuntimeCoverageName;

    /// <summary>
    /// Index of the stage now running. The rescan sets it to the error-code index when it ends, and
    /// ResetDashboardScanState sets it to 0.
    /// </summary>
    [ObservableProperty]
    private int _currentDashboardScanStageIndex;

    [ObservableProperty]
    private int _resultIssueCount;

    [ObservableProperty]
    private bool _hasResultIssues;

    /// <summary>
    /// Raised from OnSelectedCoverageNameChanged, which is the only thing it depends on.
    /// </summary>
    public string ResultPanelTitle => GetResultPanelTitle(SelectedCoverageName);

    public string ResultEmptyMessage => $"本次{GetCoverageDisplayName(SelectedCoverageName)}未发现需要处理的问题";

    /// <summary>
    /// Falls back to Completed when the category has no details entry. That happens after
    /// SetScanPreviewIssues drops an empty completed category, so the availability banner stays
    /// hidden.
    /// </summary>
    public SystemInsightScanStatus SelectedScanStatus => _scanPreviewDetails.TryGetValue(SelectedCoverageName, out var details)
        ? details.ScanStatus
        : SystemInsightScanStatus.Completed;

    public string SelectedScanStatusMessage => _scanPreviewDetails.TryGetValue(SelectedCoverageName, out var details)
        ? details.ScanStatusMessage ?? string.Empty
        : string.Empty;

    /// <summary>
    /// The banner shows only after scanning, and only for a selected category that is partially
    /// completed or unavailable.
    /// </summary>
    public bool ShowScanAvailabilityState => !IsScanning && SelectedScanStatus != SystemInsightScanStatus.Completed;

    /// <summary>
    /// Any status other than Unavailable gets the partial title. The title is read only while the
    /// banner is shown, which rules out Completed.
    /// </summary>
    public string ScanAvailabilityTitle => SelectedScanStatus == SystemInsightScanStatus.Unavailable
        ? "检测不可用"
        : "部分完成";

    public string ScanAvailabilityDescription => SelectedScanStatus == SystemInsightScanStatus.Unavailable
        ? $"本次{GetCoverageDisplayName(SelectedCoverageName)}未获得有效结果，未计入问题数量。{SelectedScanStatusMessage}"
        : $"本次{GetCoverageDisplayName(SelectedCoverageName)}仅完成可读取的部分，已发现的问题仍会保留。{SelectedScanStatusMessage}";

    /// <summary>
    /// The empty state appears only when no other panel applies: scanning has ended, there are no
    /// rows, there is no junk-unavailable panel and there is no availability banner.
    /// </summary>
    public bool ShowResultEmptyState => !IsScanning && !HasResultIssues && !ShowJunkClassificationUnavailable && !ShowScanAvailabilityState;

    /// <summary>
    /// Uses the overview total, so insight categories such as crashes or junk files alone can
    /// enable repair.
    /// </summary>
    public bool CanUseRepairAction => !IsScanning && DashboardTotalIssueCount > 0;

    public JunkFileScanSummary? JunkFileSummary => JunkFileSnapshot?.Summary;

    /// <summary>
    /// Needs the junk tile selected and a summary whose counts are available with a total above
    /// zero.
    /// </summary>
    public bool IsJunkFileClassificationAvailable => IsJunkCoverageSelected &&
        JunkFileSummary is { CountsAvailable: true, TotalCount: > 0 };

    /// <summary>
    /// Counts as a confirmed empty result only when the scan has ended and the summary is empty and
    /// not partial.
    /// </summary>
    public bool IsJunkFileEmpty => IsJunkCoverageSelected &&
        !IsScanning &&
        JunkFileSummary is { IsEmpty: true, IsPartial: false };

    public bool ShowJunkFileSummary => IsJunkFileClassificationAvailable;

    /// <summary>
    /// Covers the remaining junk case: a summary exists but is neither classifiable nor a confirmed
    /// empty result. Examples are a partial scan with a total of zero, or counts marked
    /// unavailable.
    /// </summary>
    public bool ShowJunkClassificationUnavailable => IsJunkCoverageSelected &&
        !IsScanning &&
        JunkFileSummary is not null &&
        !IsJunkFileClassificationAvailable &&
        !IsJunkFileEmpty;

    public bool ShowResultIssueCount => HasResultIssues;

    public bool ShowStandardRepairActions => !IsScanning && !ShowJunkClassificationUnavailable;

    public string JunkFileDiscoveredCountDisplay => JunkFileSummary?.TotalCountDisplay ?? string.Empty;

    public string JunkFileClassificationReasonText
    {
        get
        {
            // Gathers at most two reasons, drops blank ones and exact duplicates, and joins the
            // rest with a full-width semicolon. For example, identical reasons from summary and
            // snapshot appear once.
            var reasons = new[] { JunkFileSummary?.CountsUnavailableReason, JunkFileSnapshot?.IncompleteReason }
                .Where(reason => !string.IsNullOrWhiteSpace(reason))
                .Distinct(StringComparer.Ordinal)
                .ToArray();

            // The fixed fallback text is used when neither source supplies a reason.
            return reasons.Length == 0
                ? "本次扫描未提供可确认的完整分类结果。"
                : string.Join("；", reasons);
        }
    }

    private bool IsJunkCoverageSelected => SelectedCoverageName == JunkCoverageName;

    /// <summary>
    /// Only stores the services. No detection runs until a load or scan method is called.
    /// </summary>
    public DashboardViewModel(
        IVCRedistDetectionService vcRedistDetection,
        IDotNetDetectionService dotNetDetection,
        IDirectXService directXService,
        IDllScannerService dllScanner,
        IUcrtService ucrtService,
        ISystemInsightsService systemInsightsService,
        IAuthorizationFlowService authorizationFlowService)
    {
        _vcRedistDetection = vcRedistDetection;
        _dotNetDetection = dotNetDetection;
        _directXService = directXService;
        _dllScanner = dllScanner;
        _ucrtService = ucrtService;
        _systemInsightsService = systemInsightsService;
        _authorizationFlowService = authorizationFlowService;
    }

    /// <summary>
    /// Calls each detector in turn and publishes everything only after all of them return. It never
    /// sets IsScanning, so RunFullScanAsync's guard does not see this path.
    /// </summary>
    public async Task LoadScanResultsAsync()
    {
        try
        {
            // Clears the download flag so that a download finished for an earlier result cannot
            // enable RepairAll for the new one.
            ResetRepairActionState();
            JunkFileSnapshot = null;
            ScanStatus = "正在加载扫描结果...";
            CurrentScanPhase = "正在整理本次全面扫描内容";
            var scanStartTime = DateTime.Now;
            // The detectors are awaited one after another. Any exception skips the rest and goes
            // to the catch, leaving the earlier collections and counts in place, except for the
            // junk snapshot cleared above.
            var vcVersions = await _vcRedistDetection.DetectInstalledVersionsAsync();
            var dotNetDetection = await _dotNetDetection.DetectAsync();
            var dotNetVersions = dotNetDetection.Versions;
            var directXComponents = await _directXService.DetectInstalledComponentsAsync();
            var dllIssues = await _dllScanner.DetectDllIssuesAsync();
            var ucrtIssues = await _ucrtService.CheckUcrtStatusAsync();
            var insights = await _systemInsightsService.CollectAsync();

            var issues = new List<SystemIssue>();
            issues.AddRange(dllIssues);
            issues.AddRange(CreateVcIssues(vcVersions));
            // .NET issues are added only when detection worked. Otherwise UpdateCoverage marks the
            // .NET tile unavailable and keeps the issues in a preview entry.
            if (dotNetDetection.IsAvailable)
            {
                issues.AddRange(DotNetRuntimeHelper.CreateIssues(dotNetDetection));
            }
            issues.AddRange(CreateDirectXIssues(directXComponents));
            issues.AddRange(ucrtIssues);

            // NormalizeIssues keeps one issue per title, ignoring case, choosing the most severe.
            // Insight issues such as crashes or registry entries are not added to Issues here;
            // they reach the panel only through preview entries.
            var result = new ScanResult
            {
                ScanStartTime = scanStartTime,
                ScanEndTime = DateTime.Now,
                VCRedistVersions = vcVersions,
                DotNetVersions = dotNetVersions,
                DotNetDetection = dotNetDetection,
                DirectXComponents = directXComponents,
                Issues = NormalizeIssues(issues),
                JunkFileSnapshot = insights.JunkFileSnapshot
            };
            JunkFileSnapshot = result.JunkFileSnapshot;

            // Order matters. UpdateCollections fills Issues before UpdateCoverage clears and
            // rebuilds the previews, and UpdateSystemStatus must follow UpdateCoverage because it
            // reads _scanPreviewDetails.
            UpdateCollections(result);
            LastScanResult = result;
            LastScanTime = $"最近一次扫描: {result.ScanEndTime:yyyy-MM-dd HH:mm}";
            UpdateSummary(result);
            UpdateCoverage(result, insights);
            UpdateSystemStatus(result);
            // Must be set before UpdateRepairActionAvailability, which requires it.
            HasScanResults = true;
            // The download flag was cleared at the start, so CanRunRepairAll stays false here and
            // only CanDownloadDependencies can turn on.
            UpdateRepairActionAvailability();
            ScanStatus = "扫描结果已更新";
            ScanProgressPercent = 100;
            CurrentScanPhase = string.Empty;

            Serilog.Log.Information(
                "Dashboard loaded full scan result: {VC} VC++, {DotNet} .NET, {DX} DirectX, {Issues} issues",
                vcVersions.Count,
                dotNetVersions.Count,
                directXComponents.Count,
                result.TotalIssues);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Failed to load scan results");
            ScanStatus = $"加载失败: {ex.Message}";
        }
    }

    /// <summary>
    /// Returns null when a rescan is already running or when the rescan fails. Otherwise it returns
    /// the finished result.
    /// </summary>
    public async Task<ScanResult?> RunFullScanAsync()
    {
        if (IsScanning)
        {
            return null;
        }

        return await RunDashboardRescanAsync();
    }

    /// <summary>
    /// This command does not scan. It only raises RescanRequested for a listener, and the
    /// landing-state branch differs only by its log line.
    /// </summary>
    [RelayCommand]
    private async Task RunFullScan()
    {
        if (IsScanning)
            return;

        if (!HasScanResults)
        {
            Serilog.Log.Information("Full scan requested from dashboard landing state");
            RescanRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        RescanRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void SelectScanCoverageItem(ScanCoverageItem item)
    {
        // Null items, blank names and the overview tile are ignored, so a click cannot select the
        // overview. The change handler then rebuilds the result panel.
        if (item is null || string.IsNullOrWhiteSpace(item.Name) || item.Name == OverviewCoverageName)
            return;

        SelectedCoverageName = item.Name;
    }

    public event EventHandler<ScanResult>? RepairingViewRequested;
    public event EventHandler? RescanRequested;

    /// <summary>
    /// Opens the download window over the main window and waits for its run. It returns without
    /// effect when a download is running, downloads are not allowed, or there is no main window.
    /// </summary>
    public async Task ShowDependencyDownloadOverlayAsync()
    {
        if (_isDependencyDownloadInProgress || !CanDownloadDependencies)
            return;

        if (Application.Current?.MainWindow is not Window owner)
            return;

        try
        {
            // Set before the first await so a second call returns early. The recompute right after
            // disables both actions while the window is open.
            _isDependencyDownloadInProgress = true;
            UpdateRepairActionAvailability();
            var window = new Views.DependencyDownloadWindow();
            window.AttachToOwner(owner);
            window.Show();
            await window.RunSimulationAsync();
            // Reached only when the run returns normally. If it throws, the flag stays false and
            // RepairAll remains blocked.
            _hasCompletedDependencyDownload = true;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Failed to show dependency download overlay");
        }
        finally
        {
            // Runs on both outcomes. After a success, this recompute is what enables RepairAll.
            _isDependencyDownloadInProgress = false;
            UpdateRepairActionAvailability();
        }
    }

    /// <summary>
    /// Runs eleven stages in fixed order. The stage lambdas share locals declared below: the
    /// running overview total, the collected issue list and its title index. An exception in any
    /// stage skips the remaining stages, reports the message and returns null. The finally block
    /// always clears IsScanning and recomputes repair availability.
    /// </summary>
    private async Task<ScanResult?> RunDashboardRescanAsync()
    {
        try
        {
            IsScanning = true;
            // Set at once so the results area stays visible while the stages fill it.
            HasScanResults = true;
            LastScanResult = null;
            ScanProgressPercent = 0;
            ScanStatus = "正在重新扫描...";
            CurrentScanPhase = "正在准备扫描项";
            SystemStatusText = "正在重新扫描当前项目，请稍候...";
            ResetRepairActionState();
            // Resets tiles to twelve zeros and clears previews, collections and counts, so every
            // stage animates up from zero.
            ResetDashboardScanState();

            var scanStartTime = DateTime.Now;
            LastScanTime = "扫描中";

            // Running overview total. Each stage adds its own count and animates from the previous
            // total.
            var overviewCount = 0;
            var insights = new FullScanInsights();
            var collectedIssues = new List<SystemIssue>();
            // Maps an issue title, ignoring case, to its position in collectedIssues.
            // AppendIssuesAsync writes Issues at the same position, so the two lists must grow in
            // step.
            var issueIndexes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var vcVersions = new List<VCRedistVersion>();
            var vcIssuesForCpp = new List<SystemIssue>();
            var directXComponents = new List<DirectXComponent>();
            DotNetDetectionResult? dotNetDetection = null;
            var dotNetVersions = new List<DotNetVersion>();

            // Insight stages add their count to the overview, but their issues go only into a
            // preview entry, never into collectedIssues.
            await RunDashboardStageAsync(ApplicationCrashCoverageIndex, "正在扫描应用程序崩溃...", async () =>
            {
                var details = await _systemInsightsService.GetApplicationCrashDetailsAsync();
                insights.ApplicationCrashCount = details.Count;
                insights.ApplicationCrashIssues = details.Issues.ToList();
                insights.ApplicationCrashScanStatus = details.ScanStatus;
                insights.ApplicationCrashScanStatusMessage = details.ScanStatusMessage;
                SetScanPreviewIssues(ApplicationCrashCoverageName, details);
                // The target is computed from the previous total before animating. For example, a
                // previous total of 0 and 3 crashes animates both the tile and the overview to 3.
                var targetOverviewCount = overviewCount + insights.ApplicationCrashCount;
                await AnimateCoverageIncreaseAsync(ApplicationCrashCoverageIndex, insights.ApplicationCrashCount, targetOverviewCount);
                overviewCount = targetOverviewCount;
                // Animation frames use Completed styling. The real status is applied only here, so
                // a partial or unavailable label replaces the number after the animation ends.
                SetCoverageItemValue(ApplicationCrashCoverageIndex, details.Count, details.ScanStatus);
            });

            await RunDashboardStageAsync(SystemErrorCoverageIndex, "正在扫描系统错误...", async () =>
            {
                var details = await _systemInsightsService.GetSystemErrorDetailsAsync();
                insights.SystemErrorCount = details.Count;
                insights.SystemErrorIssues = details.Issues.ToList();
                insights.SystemErrorScanStatus = details.ScanStatus;
                insights.SystemErrorScanStatusMessage = details.ScanStatusMessage;
                SetScanPreviewIssues(SystemErrorCoverageName, details);
                var targetOverviewCount = overviewCount + insights.SystemErrorCount;
                await AnimateCoverageIncreaseAsync(SystemErrorCoverageIndex, insights.SystemErrorCount, targetOverviewCount);
                overviewCount = targetOverviewCount;
                SetCoverageItemValue(SystemErrorCoverageIndex, details.Count, details.ScanStatus);
            });

            await RunDashboardStageAsync(RegistryCoverageIndex, "正在扫描注册表错误...", async () =>
            {
                var details = await _systemInsightsService.GetRegistryIssueDetailsAsync();
                insights.RegistryIssueCount = details.Count;
                insights.RegistryIssues = details.Issues.ToList();
                insights.RegistryScanStatus = details.ScanStatus;
                insights.RegistryScanStatusMessage = details.ScanStatusMessage;
                SetScanPreviewIssues(RegistryCoverageName, details);
                var targetOverviewCount = overviewCount + insights.RegistryIssueCount;
                await AnimateCoverageIncreaseAsync(RegistryCoverageIndex, insights.RegistryIssueCount, targetOverviewCount);
                overviewCount = targetOverviewCount;
                SetCoverageItemValue(RegistryCoverageIndex, details.Count, details.ScanStatus);
            });

            await RunDashboardStageAsync(JunkCoverageIndex, "正在扫描垃圾文件...", async () =>
            {
                // The junk stage uses progress reports instead of an animation. Each report adds
                // only the difference from the last one to the overview: reports of 10 and 25
                // followed by a final 30 add 10, 15 and 5, for 30 in total.
                var lastReportedJunkCount = insights.JunkFileCount;
                var finalDetailsApplied = false;
                // Progress<T> posts each callback through the context captured when it was
                // created, so a report can run after the final result was applied. The guard below
                // drops such late reports.
                var progress = new Progress<SystemInsightDetails>(ReportCurrentDetails);
                var details = await _systemInsightsService.GetJunkFileDetailsAsync(progress);
                ApplyCurrentDetails(details, isFinal: true);

                void ReportCurrentDetails(SystemInsightDetails current)
                {
                    ApplyCurrentDetails(current, isFinal: false);
                }

                void ApplyCurrentDetails(SystemInsightDetails current, bool isFinal)
                {
                    // Once the final details have been applied, any later non-final report is
                    // ignored.
                    if (finalDetailsApplied && !isFinal)
                        return;

                    insights.JunkFileCount = current.Count;
                    insights.JunkFileSummary = current.JunkFileSummary;
                    insights.JunkFileSnapshot = current.JunkFileSnapshot;
                    insights.JunkFileIssues = current.Issues.ToList();
                    JunkFileSnapshot = current.JunkFileSnapshot;
                    SetScanPreviewIssues(JunkCoverageName, current);
                    overviewCount += current.Count - lastReportedJunkCount;
                    lastReportedJunkCount = current.Count;
                    // The junk tile is set without a status argument, so it shows a number with
                    // completed styling even for a partial scan. Partial state is shown instead by
                    // the junk panels.
                    SetCoverageItemValue(JunkCoverageIndex, current.Count);
                    SetCoverageItemValue(OverviewCoverageIndex, overviewCount);
                    if (isFinal)
                        finalDetailsApplied = true;
                }
            });

            await RunDashboardStageAsync(NetworkCoverageIndex, "正在扫描网络异常...", async () =>
            {
                var details = await _systemInsightsService.GetNetworkIssueDetailsAsync();
                insights.NetworkIssueCount = details.Count;
                insights.NetworkIssues = details.Issues.ToList();
                insights.NetworkScanStatus = details.ScanStatus;
                insights.NetworkScanStatusMessage = details.ScanStatusMessage;
                SetScanPreviewIssues(NetworkCoverageName, details);
                var targetOverviewCount = overviewCount + insights.NetworkIssueCount;
                await AnimateCoverageIncreaseAsync(NetworkCoverageIndex, insights.NetworkIssueCount, targetOverviewCount);
                overviewCount = targetOverviewCount;
                SetCoverageItemValue(NetworkCoverageIndex, details.Count, details.ScanStatus);
            });

            // DLL issues are deduplicated within the stage and then appended to the shared list.
            // No preview entry is made, so the DLL panel filters the general Issues by category.
            await RunDashboardStageAsync(DllCoverageIndex, "正在扫描系统DLL...", async () =>
            {
                var dllIssues = await _dllScanner.DetectDllIssuesAsync();
                var normalizedDllIssues = NormalizeIssues(dllIssues);
                await AppendIssuesAsync(normalizedDllIssues, collectedIssues, issueIndexes);
                var dllTargetOverviewCount = overviewCount + normalizedDllIssues.Count;
                // The tile counts the normalized list even when some of its titles were already
                // collected by an earlier stage.
                await AnimateCoverageIncreaseAsync(DllCoverageIndex, normalizedDllIssues.Count, dllTargetOverviewCount);
                overviewCount = dllTargetOverviewCount;
            });

            // Combines VC++ and UCRT issues for this tile, and keeps the VC++ subset in
            // vcIssuesForCpp for the C++ stage.
            await RunDashboardStageAsync(RuntimeCoverageIndex, "正在扫描运行库...", async () =>
            {
                vcVersions = await _vcRedistDetection.DetectInstalledVersionsAsync();
                var ucrtIssues = await _ucrtService.CheckUcrtStatusAsync();
                vcIssuesForCpp = NormalizeIssues(CreateVcIssues(vcVersions));
                var vcIssues = NormalizeIssues(vcIssuesForCpp.Concat(ucrtIssues));
                ReplaceCollection(VCRedistVersions, vcVersions);
                VcInstalledCount = vcVersions.Count(version => version.IsInstalled);
                await AppendIssuesAsync(vcIssues, collectedIssues, issueIndexes);
                // Also refreshes the panel when AppendIssuesAsync added nothing, since that method
                // refreshes only on additions or replacements.
                UpdateResultPanelIssues(collectedIssues);
                var vcTargetOverviewCount = overviewCount + vcIssues.Count;
                await AnimateCoverageIncreaseAsync(RuntimeCoverageIndex, vcIssues.Count, vcTargetOverviewCount);
                overviewCount = vcTargetOverviewCount;
            });

            await RunDashboardStageAsync(DirectXCoverageIndex, "正在扫描DirectX...", async () =>
            {
                directXComponents = await _directXService.DetectInstalledComponentsAsync();
                var directXIssues = NormalizeIssues(CreateDirectXIssues(directXComponents));
                ReplaceCollection(DirectXComponents, directXComponents);
                DirectXInstalledCount = directXComponents.Count(component => component.IsInstalled);
                await AppendIssuesAsync(directXIssues, collectedIssues, issueIndexes);
                var directXTargetOverviewCount = overviewCount + directXIssues.Count;
                await AnimateCoverageIncreaseAsync(DirectXCoverageIndex, directXIssues.Count, directXTargetOverviewCount);
                overviewCount = directXTargetOverviewCount;
            });

            // Reuses the VC++ issues. Their titles are already indexed, so AppendIssuesAsync adds
            // nothing, but the tile and the overview count them again. For example, two missing
            // VC++ versions add 2 to runtime and 2 to C++, 4 to the overview, while Issues grows
            // by 2.
            await RunDashboardStageAsync(CppCoverageIndex, "正在扫描C++...", async () =>
            {
                // Rebuilt only when the list is empty but versions were found. If every version is
                // installed and compliant, CreateVcIssues returns nothing again.
                if (vcIssuesForCpp.Count == 0 && vcVersions.Count > 0)
                {
                    vcIssuesForCpp = NormalizeIssues(CreateVcIssues(vcVersions));
                }

                await AppendIssuesAsync(vcIssuesForCpp, collectedIssues, issueIndexes);
                var cppTargetOverviewCount = overviewCount + vcIssuesForCpp.Count;
                await AnimateCoverageIncreaseAsync(CppCoverageIndex, vcIssuesForCpp.Count, cppTargetOverviewCount);
                overviewCount = cppTargetOverviewCount;
            });

            // .NET issues join the shared list only when detection worked. Otherwise a preview
            // entry with count 0 and status Unavailable holds them for the .NET panel.
            await RunDashboardStageAsync(DotNetCoverageIndex, "正在扫描.NET...", async () =>
            {
                dotNetDetection = await _dotNetDetection.DetectAsync();
                dotNetVersions = dotNetDetection.Versions;
                var dotNetIssues = NormalizeIssues(DotNetRuntimeHelper.CreateIssues(dotNetDetection));
                ReplaceCollection(DotNetVersions, dotNetVersions);
                DotNetInstalledCount = dotNetVersions.Count(version => version.IsInstalled);
                if (dotNetDetection.IsAvailable)
                {
                    await AppendIssuesAsync(dotNetIssues, collectedIssues, issueIndexes);
                }
                else
                {
                    // Because the status is not Completed, SetScanPreviewIssues keeps this entry
                    // even though its count is 0.
                    SetScanPreviewIssues(
                        DotNetCoverageName,
                        new SystemInsightDetails(
                            0,
                            dotNetIssues,
                            showWhenEmpty: true,
                            scanStatus: SystemInsightScanStatus.Unavailable,
                            scanStatusMessage: dotNetDetection.UnavailableReason));
                }
                // An unavailable detection adds nothing to the overview, and its tile shows the
                // unavailable label.
                var dotNetTargetOverviewCount = overviewCount + (dotNetDetection.IsAvailable ? dotNetIssues.Count : 0);
                await AnimateCoverageIncreaseAsync(
                    DotNetCoverageIndex,
                    dotNetDetection.IsAvailable ? dotNetIssues.Count : 0,
                    dotNetTargetOverviewCount);
                overviewCount = dotNetTargetOverviewCount;
                SetCoverageItemValue(
                    DotNetCoverageIndex,
                    dotNetDetection.IsAvailable ? dotNetIssues.Count : 0,
                    dotNetDetection.IsAvailable ? SystemInsightScanStatus.Completed : SystemInsightScanStatus.Unavailable);
            });

            await RunDashboardStageAsync(ErrorCodeCoverageIndex, "正在扫描错误代码...", async () =>
            {
                var details = await _systemInsightsService.GetErrorCodeDetailsAsync();
                insights.ErrorCodeCount = details.Count;
                insights.ErrorCodeIssues = details.Issues.ToList();
                insights.ErrorCodeScanStatus = details.ScanStatus;
                insights.ErrorCodeScanStatusMessage = details.ScanStatusMessage;
                SetScanPreviewIssues(ErrorCodeCoverageName, details);
                var targetOverviewCount = overviewCount + insights.ErrorCodeCount;
                await AnimateCoverageIncreaseAsync(ErrorCodeCoverageIndex, insights.ErrorCodeCount, targetOverviewCount);
                overviewCount = targetOverviewCount;
                SetCoverageItemValue(ErrorCodeCoverageIndex, details.Count, details.ScanStatus);
            });

            // result.Issues holds only the DLL, runtime, DirectX, C++ and .NET issues appended
            // above. Insight issues remain in preview entries and insight counts are only in the
            // tiles.
            var result = new ScanResult
            {
                ScanStartTime = scanStartTime,
                ScanEndTime = DateTime.Now,
                VCRedistVersions = vcVersions,
                DotNetVersions = dotNetVersions,
                DotNetDetection = dotNetDetection,
                DirectXComponents = directXComponents,
                Issues = collectedIssues.ToList(),
                JunkFileSnapshot = insights.JunkFileSnapshot
            };

            // The tiles built during the stages stay as they are. Unlike LoadScanResultsAsync,
            // this path does not call UpdateCoverage.
            LastScanResult = result;
            LastScanTime = $"最近一次扫描: {result.ScanEndTime:yyyy-MM-dd HH:mm}";
            UpdateSummary(result);
            UpdateSystemStatus(result);
            ScanStatus = "扫描结果已更新";
            ScanProgressPercent = 100;
            CurrentDashboardScanStageIndex = ErrorCodeCoverageIndex;
            CurrentScanPhase = string.Empty;
            // Cleared before the final selection and panel rebuild so scan-dependent visibility
            // sees the scan as finished. The finally block sets it again on both paths.
            IsScanning = false;
            // Leaves the last stage's tile selected. Its panel reads that category's preview entry
            // when one exists, and otherwise filters result.Issues for category Other.
            SelectedCoverageName = ErrorCodeCoverageName;
            UpdateResultPanelIssues(result.Issues);
            UpdateRepairActionAvailability();

            Serilog.Log.Information(
                "Dashboard rescan completed incrementally: crashes={Crashes}, systemErrors={SystemErrors}, registry={Registry}, junk={Junk}, network={Network}, issues={Issues}",
                insights.ApplicationCrashCount,
                insights.SystemErrorCount,
                insights.RegistryIssueCount,
                insights.JunkFileCount,
                insights.NetworkIssueCount,
                result.TotalIssues);

            return result;
        }
        catch (Exception ex)
        {
            // Tiles and collections keep what the finished stages produced. LastScanResult stays
            // null, so RepairAll does nothing until a later scan succeeds.
            Serilog.Log.Error(ex, "Failed to rescan dashboard incrementally");
            ScanStatus = $"重新扫描失败: {ex.Message}";
            CurrentScanPhase = string.Empty;
            SystemStatusText = $"重新扫描失败：{ex.Message}";
            return null;
        }
        finally
        {
            IsScanning = false;
            UpdateRepairActionAvailability();
        }
    }

    [RelayCommand]
    private async Task RepairAllAsync()
    {
        if (LastScanResult == null)
            return;

        // If repair is not yet allowed but a download is, the overlay runs first. A successful run
        // sets the completion flag, so the check below can pass within the same call.
        if (!CanRunRepairAll && CanDownloadDependencies)
        {
            await ShowDependencyDownloadOverlayAsync();
        }

        if (!CanRunRepairAll)
            return;

        var owner = Application.Current?.MainWindow;
        // The main window is passed as owner, and it may be null. Repair proceeds only when the
        // service reports authorization.
        var authorized = await _authorizationFlowService.EnsureAuthorizedAsync(owner);
        if (!authorized)
        {
            Serilog.Log.Information("[DASHBOARD] Repair cancelled because device is not authorized");
            return;
        }

        Serilog.Log.Information("[DASHBOARD] Starting repair process");
        // Hands the last result to the listener. No repair is done in this class.
        RepairingViewRequested?.Invoke(this, LastScanResult);
    }

    /// <summary>
    /// Issues is sorted by severity weight and then title. The panel receives the unsorted result
    /// list and sorts it itself.
    /// </summary>
    private void UpdateCollections(ScanResult result)
    {
        ReplaceCollection(VCRedistVersions, result.VCRedistVersions);
        ReplaceCollection(DotNetVersions, result.DotNetVersions);
        ReplaceCollection(DirectXComponents, result.DirectXComponents);
        Issues.Clear();

        foreach (var issue in result.Issues.OrderByDescending(item => GetSeverityWeight(item.Severity)).ThenBy(item => item.Title))
        {
            Issues.Add(issue);
        }

        UpdateResultPanelIssues(result.Issues);
    }

    private void UpdateSummary(ScanResult result)
    {
        VcInstalledCount = result.VCRedistVersions.Count(version => version.IsInstalled);
        DotNetInstalledCount = result.DotNetVersions.Count(version => version.IsInstalled);
        DirectXInstalledCount = result.DirectXComponents.Count(component => component.IsInstalled);
        IssuesFoundCount = result.TotalIssues;
    }

    /// <summary>
    /// Clears all previews, then rebuilds them and the twelve tiles from the result and insights.
    /// The overview sums eleven category counts, and VC++ issues count in both runtime and C++. For
    /// example, one missing VC++, one missing UCRT and three crashes give runtime 2, C++ 1,
    /// overview 6.
    /// </summary>
    private void UpdateCoverage(ScanResult result, FullScanInsights insights)
    {
        _scanPreviewIssues.Clear();
        _scanPreviewCounts.Clear();
        _scanPreviewDetails.Clear();

        var runtimeCount = CountIssues(result, IssueCategory.VCRedistMissing, IssueCategory.VCRedistOutdated, IssueCategory.UcrtMissing, IssueCategory.UcrtOutdated);
        var cppCount = CountIssues(result, IssueCategory.VCRedistMissing, IssueCategory.VCRedistOutdated);
        var dllCount = CountIssues(result, IssueCategory.DllMissing, IssueCategory.DllCorrupt, IssueCategory.SystemFileCorrupt);
        var directXCount = CountIssues(result, IssueCategory.DirectXMissing, IssueCategory.DirectXOutdated);
        var dotNetCount = CountIssues(result, IssueCategory.DotNetMissing, IssueCategory.DotNetOutdated, IssueCategory.DotNetCoreMissing);
        var overviewCount =
            insights.ApplicationCrashCount +
            insights.SystemErrorCount +
            insights.RegistryIssueCount +
            insights.JunkFileCount +
            insights.NetworkIssueCount +
            dllCount +
            runtimeCount +
            directXCount +
            cppCount +
            dotNetCount +
            insights.ErrorCodeCount;

        // Each insight entry passes through SetScanPreviewIssues, which still drops a completed
        // category whose count is zero or less.
        SetScanPreviewIssues(ApplicationCrashCoverageName, new SystemInsightDetails(
            insights.ApplicationCrashCount,
            insights.ApplicationCrashIssues,
            true,
            scanStatus: insights.ApplicationCrashScanStatus,
            scanStatusMessage: insights.ApplicationCrashScanStatusMessage));
        SetScanPreviewIssues(SystemErrorCoverageName, new SystemInsightDetails(
            insights.SystemErrorCount,
            insights.SystemErrorIssues,
            true,
            scanStatus: insights.SystemErrorScanStatus,
            scanStatusMessage: insights.SystemErrorScanStatusMessage));
        SetScanPreviewIssues(RegistryCoverageName, new SystemInsightDetails(
            insights.RegistryIssueCount,
            insights.RegistryIssues,
            true,
            scanStatus: insights.RegistryScanStatus,
            scanStatusMessage: insights.RegistryScanStatusMessage));
        // The junk entry carries the junk summary and is built without a status message.
        SetScanPreviewIssues(JunkCoverageName, new SystemInsightDetails(
            insights.JunkFileCount,
            insights.JunkFileIssues,
            true,
            insights.JunkFileSummary));
        SetScanPreviewIssues(NetworkCoverageName, new SystemInsightDetails(
            insights.NetworkIssueCount,
            insights.NetworkIssues,
            true,
            scanStatus: insights.NetworkScanStatus,
            scanStatusMessage: insights.NetworkScanStatusMessage));
        SetScanPreviewIssues(ErrorCodeCoverageName, new SystemInsightDetails(
            insights.ErrorCodeCount,
            insights.ErrorCodeIssues,
            true,
            scanStatus: insights.ErrorCodeScanStatus,
            scanStatusMessage: insights.ErrorCodeScanStatusMessage));
        // A .NET entry is made only when detection was unavailable. Otherwise the .NET panel
        // filters the general Issues list.
        if (result.DotNetDetection is { IsAvailable: false })
        {
            SetScanPreviewIssues(
                DotNetCoverageName,
                new SystemInsightDetails(
                    0,
                    DotNetRuntimeHelper.CreateIssues(result.DotNetDetection),
                    true,
                    scanStatus: SystemInsightScanStatus.Unavailable,
                    scanStatusMessage: result.DotNetDetection.UnavailableReason));
        }

        // Tiles are rebuilt from scratch before each value is set, so SetCoverageItemValue
        // replaces rather than appends.
        ResetCoverageItems();
        SetCoverageItemValue(OverviewCoverageIndex, overviewCount);
        SetCoverageItemValue(ApplicationCrashCoverageIndex, insights.ApplicationCrashCount, insights.ApplicationCrashScanStatus);
        SetCoverageItemValue(SystemErrorCoverageIndex, insights.SystemErrorCount, insights.SystemErrorScanStatus);
        SetCoverageItemValue(RegistryCoverageIndex, insights.RegistryIssueCount, insights.RegistryScanStatus);
        SetCoverageItemValue(JunkCoverageIndex, insights.JunkFileCount);
        SetCoverageItemValue(NetworkCoverageIndex, insights.NetworkIssueCount, insights.NetworkScanStatus);
        SetCoverageItemValue(DllCoverageIndex, dllCount);
        SetCoverageItemValue(RuntimeCoverageIndex, runtimeCount);
        SetCoverageItemValue(DirectXCoverageIndex, directXCount);
        SetCoverageItemValue(CppCoverageIndex, cppCount);
        SetCoverageItemValue(
            DotNetCoverageIndex,
            dotNetCount,
            result.DotNetDetection is { IsAvailable: false }
                ? SystemInsightScanStatus.Unavailable
                : SystemInsightScanStatus.Completed);
        SetCoverageItemValue(ErrorCodeCoverageIndex, insights.ErrorCodeCount, insights.ErrorCodeScanStatus);
    }

    /// <summary>
    /// Returns tiles, previews, collections and counters to their empty state before a rescan.
    /// </summary>
    private void ResetDashboardScanState()
    {
        ResetCoverageItems();
        _scanPreviewIssues.Clear();
        _scanPreviewCounts.Clear();
        _scanPreviewDetails.Clear();
        JunkFileSnapshot = null;
        CurrentDashboardScanStageIndex = 0;
        VCRedistVersions.Clear();
        DotNetVersions.Clear();
        DirectXComponents.Clear();
        Issues.Clear();
        VcInstalledCount = 0;
        DotNetInstalledCount = 0;
        DirectXInstalledCount = 0;
        IssuesFoundCount = 0;
        DashboardTotalIssueCount = 0;
        IsEnvironmentNormal = false;
        // Issues is empty at this point, so the panel clears. The call also raises the scan-status
        // properties.
        UpdateResultPanelIssues(Issues);
    }

    /// <summary>
    /// Uses the selected category's preview issues when they exist, otherwise the passed list. The
    /// list is then filtered by category and sorted: junk summary rows first, ordered by their
    /// category value, then other rows by severity weight descending and by title.
    /// </summary>
    private void UpdateResultPanelIssues(IEnumerable<SystemIssue> issues)
    {
        var issueItems = _scanPreviewIssues.TryGetValue(SelectedCoverageName, out var coverageIssues)
            ? coverageIssues
            : issues;

        var normalizedIssues = FilterResultPanelIssues(issueItems, SelectedCoverageName)
            .OrderByDescending(item => item.IsSummary && item.JunkFileCategory is not null)
            .ThenBy(item => item.IsSummary && item.JunkFileCategory is not null
                ? (int)item.JunkFileCategory.Value
                : int.MaxValue)
            .ThenByDescending(item => GetSeverityWeight(item.Severity))
            .ThenBy(item => item.Title)
            .ToList();

        ReplaceCollection(ResultIssues, normalizedIssues);
        // Prefers the stored preview count, so a category can show a count larger than its number
        // of rows.
        ResultIssueCount = _scanPreviewCounts.TryGetValue(SelectedCoverageName, out var count) ? count : normalizedIssues.Count;
        HasResultIssues = normalizedIssues.Count > 0;
        // The selected category's scan status can change without a selection change, for example
        // when the stage that is already selected finishes, so the banner is raised again here.
        OnPropertyChanged(nameof(SelectedScanStatus));
        OnPropertyChanged(nameof(SelectedScanStatusMessage));
        OnPropertyChanged(nameof(ShowScanAvailabilityState));
        OnPropertyChanged(nameof(ScanAvailabilityTitle));
        OnPropertyChanged(nameof(ScanAvailabilityDescription));
        OnPropertyChanged(nameof(ShowResultEmptyState));
    }

    /// <summary>
    /// CanRunRepairAll is not recomputed here; the scan methods call UpdateRepairActionAvailability
    /// themselves.
    /// </summary>
    partial void OnIsScanningChanged(bool value)
    {
        OnPropertyChanged(nameof(DashboardScanProgressText));
        OnPropertyChanged(nameof(DashboardScanActionText));
        OnPropertyChanged(nameof(ShowResultEmptyState));
        OnPropertyChanged(nameof(ShowScanAvailabilityState));
        OnPropertyChanged(nameof(CanUseRepairAction));
        NotifyJunkFileStateChanged();
    }

    partial void OnScanProgressPercentChanged(int value)
    {
        OnPropertyChanged(nameof(DashboardScanProgressText));
        OnPropertyChanged(nameof(DashboardScanActionText));
    }

    /// <summary>
    /// Every write to the overview tile comes here, including each animation frame, so repair
    /// availability follows the running total.
    /// </summary>
    partial void OnDashboardTotalIssueCountChanged(int value)
    {
        OnPropertyChanged(nameof(CanUseRepairAction));
        UpdateRepairActionAvailability();
    }

    partial void OnJunkFileSnapshotChanged(JunkFileScanSnapshot? value)
    {
        OnPropertyChanged(nameof(JunkFileSummary));
        NotifyJunkFileStateChanged();
    }

    /// <summary>
    /// Rebuilds the panel for the new category from Issues, or from that category's preview entry
    /// when one exists.
    /// </summary>
    partial void OnSelectedCoverageNameChanged(string value)
    {
        OnPropertyChanged(nameof(ResultPanelTitle));
        OnPropertyChanged(nameof(ResultEmptyMessage));
        OnPropertyChanged(nameof(SelectedScanStatus));
        OnPropertyChanged(nameof(SelectedScanStatusMessage));
        OnPropertyChanged(nameof(ShowScanAvailabilityState));
        OnPropertyChanged(nameof(ScanAvailabilityTitle));
        OnPropertyChanged(nameof(ScanAvailabilityDescription));
        OnPropertyChanged(nameof(ShowJunkFileSummary));
        OnPropertyChanged(nameof(ShowJunkClassificationUnavailable));
        OnPropertyChanged(nameof(ShowResultIssueCount));
        OnPropertyChanged(nameof(ShowStandardRepairActions));
        OnPropertyChanged(nameof(ShowResultEmptyState));
        UpdateResultPanelIssues(Issues);
    }

    partial void OnHasResultIssuesChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowResultEmptyState));
        OnPropertyChanged(nameof(ShowResultIssueCount));
    }

    /// <summary>
    /// Raises every junk-dependent flag together, since each is derived from the snapshot, the
    /// selection and IsScanning.
    /// </summary>
    private void NotifyJunkFileStateChanged()
    {
        OnPropertyChanged(nameof(IsJunkFileClassificationAvailable));
        OnPropertyChanged(nameof(IsJunkFileEmpty));
        OnPropertyChanged(nameof(ShowJunkFileSummary));
        OnPropertyChanged(nameof(ShowJunkClassificationUnavailable));
        OnPropertyChanged(nameof(ShowResultIssueCount));
        OnPropertyChanged(nameof(ShowStandardRepairActions));
        OnPropertyChanged(nameof(JunkFileDiscoveredCountDisplay));
        OnPropertyChanged(nameof(JunkFileClassificationReasonText));
        OnPropertyChanged(nameof(ShowResultEmptyState));
    }

    /// <summary>
    /// Clears the download completion as well as both flags, so a new scan needs a new download
    /// before repair.
    /// </summary>
    private void ResetRepairActionState()
    {
        _hasCompletedDependencyDownload = false;
        CanDownloadDependencies = false;
        CanRunRepairAll = false;
    }

    /// <summary>
    /// A download needs results with a nonzero overview total, no scan running and no overlay open.
    /// RepairAll needs all of that plus a finished download.
    /// </summary>
    private void UpdateRepairActionAvailability()
    {
        var hasIssues = HasScanResults && DashboardTotalIssueCount > 0;
        CanDownloadDependencies = hasIssues
            && !IsScanning
            && !_isDependencyDownloadInProgress;
        CanRunRepairAll = hasIssues
            && !IsScanning
            && !_isDependencyDownloadInProgress
            && _hasCompletedDependencyDownload;
    }

    /// <summary>
    /// Rebuilds exactly one zero-count tile per definition, twelve in all, in table order.
    /// </summary>
    private void ResetCoverageItems()
    {
        ScanCoverageItems.Clear();
        foreach (var (glyph, name) in CoverageItemDefinitions)
        {
            ScanCoverageItems.Add(CreateCoverageItem(glyph, name, 0));
        }
    }

    /// <summary>
    /// Builds a new tile object and stores it at the index, so the collection raises a replace
    /// notification. A write to the overview index also sets DashboardTotalIssueCount.
    /// </summary>
    private void SetCoverageItemValue(
        int index,
        int count,
        SystemInsightScanStatus scanStatus = SystemInsightScanStatus.Completed)
    {
        var (glyph, name) = CoverageItemDefinitions[index];
        var item = CreateCoverageItem(glyph, name, count, scanStatus);

        if (index == OverviewCoverageIndex)
        {
            DashboardTotalIssueCount = count;
        }

        if (index < ScanCoverageItems.Count)
        {
            ScanCoverageItems[index] = item;
            return;
        }

        // Appending puts the tile in the right slot only when the index equals the current tile
        // count.
        ScanCoverageItems.Add(item);
    }

    /// <summary>
    /// Steps both the category tile and the overview from their current values to their targets.
    /// The frame count is the larger change, capped at 14. For example, an item going 0 to 40 and
    /// an overview going 10 to 50 take 14 frames, and frame 7 shows 20 and 30.
    /// </summary>
    private async Task AnimateCoverageIncreaseAsync(int itemIndex, int itemTargetCount, int overviewTargetCount)
    {
        var itemStartCount = GetCoverageItemValue(itemIndex);
        var overviewStartCount = GetCoverageItemValue(OverviewCoverageIndex);

        var totalDelta = Math.Max(Math.Abs(itemTargetCount - itemStartCount), Math.Abs(overviewTargetCount - overviewStartCount));
        if (totalDelta == 0)
        {
            // Even with no change, both values are written and the stage pause still runs.
            SetCoverageItemValue(itemIndex, itemTargetCount);
            SetCoverageItemValue(OverviewCoverageIndex, overviewTargetCount);
            await Task.Delay(StageTransitionDelayMs);
            return;
        }

        var frames = Math.Min(totalDelta, CountAnimationMaxFrames);
        for (var frame = 1; frame <= frames; frame++)
        {
            var progress = frame / (double)frames;
            SetCoverageItemValue(itemIndex, InterpolateCount(itemStartCount, itemTargetCount, progress));
            SetCoverageItemValue(OverviewCoverageIndex, InterpolateCount(overviewStartCount, overviewTargetCount, progress));
            await Task.Delay(CountAnimationFrameDelayMs);
        }

        await Task.Delay(StageTransitionDelayMs);
    }

    /// <summary>
    /// Reads a tile's number back from its text. An index past the end, or a label such as the
    /// partial or unavailable text, reads as 0.
    /// </summary>
    private int GetCoverageItemValue(int index)
    {
        if (index >= ScanCoverageItems.Count)
            return 0;

        return int.TryParse(ScanCoverageItems[index].Value, out var value) ? value : 0;
    }

    /// <summary>
    /// Any preview entry whose status is not Completed counts as an incomplete scan. The
    /// environment is normal only with no issues and no such entry, and otherwise the text names
    /// the incomplete categories.
    /// </summary>
    private void UpdateSystemStatus(ScanResult scanResult)
    {
        var unavailableScans = _scanPreviewDetails
            .Where(pair => pair.Value.ScanStatus != SystemInsightScanStatus.Completed)
            .Select(pair => pair.Key)
            .ToArray();

        IsEnvironmentNormal = scanResult.TotalIssues == 0 && unavailableScans.Length == 0;
        SystemStatusText = IsEnvironmentNormal
            ? "当前环境运行正常，未发现需要处理的修复项。"
            : unavailableScans.Length > 0
                ? $"部分扫描未获得完整结果：{string.Join("、", unavailableScans)}。请查看对应扫描项中的具体原因。"
                : "发现需要处理的问题，建议先完成修复，再继续运行软件或游戏。";
    }

    /// <summary>
    /// Selects the stage's tile before running it so the panel follows the scan. For example, stage
    /// 4 reports 27% on entry and 36% on exit.
    /// </summary>
    private async Task RunDashboardStageAsync(int stageIndex, string phase, Func<Task> stageAction)
    {
        CurrentDashboardScanStageIndex = stageIndex;
        SelectDashboardStage(stageIndex);
        CurrentScanPhase = phase;
        ScanStatus = phase;
        ScanProgressPercent = (int)Math.Round((stageIndex - 1) / (double)DashboardRescanStageCount * 100);
        await stageAction();
        ScanProgressPercent = (int)Math.Round(stageIndex / (double)DashboardRescanStageCount * 100);
        // Short fixed pause after every stage, in addition to any animation pause.
        await Task.Delay(40);
    }

    /// <summary>
    /// Adds issues in order of severity and title. A title already indexed, ignoring case, is
    /// replaced in both lists at its position only when the new severity weight is higher; equal or
    /// lower severity is skipped. New titles go to the end of both lists, so collectedIssues and
    /// Issues must start in step.
    /// </summary>
    private async Task AppendIssuesAsync(
        IEnumerable<SystemIssue> issues,
        List<SystemIssue> collectedIssues,
        Dictionary<string, int> issueIndexes)
    {
        foreach (var issue in issues.OrderByDescending(item => GetSeverityWeight(item.Severity)).ThenBy(item => item.Title))
        {
            if (issueIndexes.TryGetValue(issue.Title, out var index))
            {
                if (GetSeverityWeight(issue.Severity) > GetSeverityWeight(collectedIssues[index].Severity))
                {
                    collectedIssues[index] = issue;
                    Issues[index] = issue;
                    UpdateResultPanelIssues(Issues);
                }

                continue;
            }

            issueIndexes[issue.Title] = collectedIssues.Count;
            collectedIssues.Add(issue);
            Issues.Add(issue);
            IssuesFoundCount = Issues.Count;
            UpdateResultPanelIssues(Issues);
            await Task.Delay(IssueAppendDelayMs);
        }
    }

    /// <summary>
    /// When the stage's tile is already selected, or the index is out of range, setting the
    /// property would raise no change. The panel is therefore refreshed directly.
    /// </summary>
    private void SelectDashboardStage(int stageIndex)
    {
        if (stageIndex < 0 || stageIndex >= CoverageItemDefinitions.Length)
        {
            UpdateResultPanelIssues(Issues);
            return;
        }

        var stageName = CoverageItemDefinitions[stageIndex].Name;
        if (SelectedCoverageName == stageName)
        {
            UpdateResultPanelIssues(Issues);
            return;
        }

        SelectedCoverageName = stageName;
    }

    /// <summary>
    /// A completed category with a count of zero or less is removed, so its panel falls back to
    /// filtering Issues. Junk data that carries summary rows is kept even when empty, and so is any
    /// partial or unavailable category.
    /// </summary>
    private void SetScanPreviewIssues(string coverageName, SystemInsightDetails details)
    {
        var preserveCompletedEmptyJunkSnapshot = coverageName == JunkCoverageName &&
            details.Issues.Any(issue => issue.IsSummary && issue.JunkFileCategory is not null);

        if (details.Count <= 0 && !preserveCompletedEmptyJunkSnapshot &&
            details.ScanStatus == SystemInsightScanStatus.Completed)
        {
            _scanPreviewIssues.Remove(coverageName);
            _scanPreviewCounts.Remove(coverageName);
            _scanPreviewDetails.Remove(coverageName);
            UpdateResultPanelIssues(Issues);
            return;
        }

        _scanPreviewIssues[coverageName] = details.Issues.ToList();
        _scanPreviewCounts[coverageName] = details.Count;
        _scanPreviewDetails[coverageName] = details;
        UpdateResultPanelIssues(Issues);
    }

    /// <summary>
    /// Clears and re-adds item by item, raising a reset and then one add per item.
    /// </summary>
    private static void ReplaceCollection<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();

        foreach (var item in items)
        {
            target.Add(item);
        }
    }

    /// <summary>
    /// Partial and unavailable statuses replace the number with a label and get their own badge
    /// colours. Completed tiles switch colour when the count is above zero.
    /// </summary>
    private static ScanCoverageItem CreateCoverageItem(
        string glyph,
        string name,
        int count,
        SystemInsightScanStatus scanStatus = SystemInsightScanStatus.Completed)
    {
        var hasIssues = count > 0;
        var displayValue = scanStatus switch
        {
            SystemInsightScanStatus.PartiallyCompleted => "部分",
            SystemInsightScanStatus.Unavailable => "不可用",
            _ => count.ToString()
        };

        return new ScanCoverageItem
        {
            Glyph = glyph,
            Name = name,
            Description = string.Empty,
            Value = displayValue,
            BadgeBackground = scanStatus switch
            {
                SystemInsightScanStatus.PartiallyCompleted => "#FEF3C7",
                SystemInsightScanStatus.Unavailable => "#FED7AA",
                _ => hasIssues ? "#ff5353" : "#E7F0FF"
            },
            BadgeForeground = scanStatus switch
            {
                SystemInsightScanStatus.PartiallyCompleted => "#92400E",
                SystemInsightScanStatus.Unavailable => "#9A3412",
                _ => hasIssues ? "#FFFFFF" : "#1D4ED8"
            },
            IsOverview = name == OverviewCoverageName,
            ScanStatus = scanStatus
        };
    }

    /// <summary>
    /// Counts result issues whose category is in the list. A category listed twice is not counted
    /// twice.
    /// </summary>
    private static int CountIssues(ScanResult result, params IssueCategory[] categories)
    {
        return result.Issues.Count(issue => categories.Contains(issue.Category));
    }

    /// <summary>
    /// Insight categories show only issues with category Other. The overview shows everything, and
    /// an unknown name shows nothing.
    /// </summary>
    private static IEnumerable<SystemIssue> FilterResultPanelIssues(IEnumerable<SystemIssue> issues, string coverageName)
    {
        return coverageName switch
        {
            OverviewCoverageName => issues,
            DllCoverageName => issues.Where(issue => issue.Category is IssueCategory.DllMissing or IssueCategory.DllCorrupt or IssueCategory.SystemFileCorrupt),
            RuntimeCoverageName => issues.Where(issue => issue.Category is IssueCategory.VCRedistMissing or IssueCategory.VCRedistOutdated or IssueCategory.UcrtMissing or IssueCategory.UcrtOutdated),
            DirectXCoverageName => issues.Where(issue => issue.Category is IssueCategory.DirectXMissing or IssueCategory.DirectXOutdated),
            CppCoverageName => issues.Where(issue => issue.Category is IssueCategory.VCRedistMissing or IssueCategory.VCRedistOutdated),
            DotNetCoverageName => issues.Where(issue => issue.Category is IssueCategory.DotNetMissing or IssueCategory.DotNetOutdated or IssueCategory.DotNetCoreMissing),
            SystemErrorCoverageName or JunkCoverageName or ApplicationCrashCoverageName or NetworkCoverageName or RegistryCoverageName or ErrorCodeCoverageName => issues.Where(issue => issue.Category == IssueCategory.Other),
            _ => Enumerable.Empty<SystemIssue>()
        };
    }

    private static string GetResultPanelTitle(string coverageName)
    {
        return coverageName == OverviewCoverageName
            ? "全面扫描结果"
            : $"{coverageName}结果";
    }

    private static string GetCoverageDisplayName(string coverageName)
    {
        return coverageName == OverviewCoverageName
            ? "全面扫描"
            : coverageName;
    }

    /// <summary>
    /// Rounds with Math.Round's default midpoint-to-even rule. Going from 0 to 5 at progress 0.5
    /// gives 2, and at 1.0 it gives exactly the end value.
    /// </summary>
    private static int InterpolateCount(int start, int end, double progress)
    {
        return start + (int)Math.Round((end - start) * progress);
    }

    /// <summary>
    /// Ranks severities for sorting and deduplication. Any severity not listed weighs 1.
    /// </summary>
    private static int GetSeverityWeight(IssueSeverity severity)
    {
        return severity switch
        {
            IssueSeverity.Critical => 4,
            IssueSeverity.Error => 3,
            IssueSeverity.Warning => 2,
            _ => 1
        };
    }

    /// <summary>
    /// Keeps one issue per title, ignoring case, choosing the highest weight. On a tie the stable
    /// sort keeps the first in input order, and groups stay in order of first appearance.
    /// </summary>
    private static List<SystemIssue> NormalizeIssues(IEnumerable<SystemIssue> issues)
    {
        return issues
            .GroupBy(item => item.Title, StringComparer.OrdinalIgnoreCase)
            .Select(group => group
                .OrderByDescending(item => GetSeverityWeight(item.Severity))
                .First())
            .ToList();
    }

    /// <summary>
    /// Skips versions that are installed and compliant. An installed but non-compliant version
    /// becomes an outdated Warning, and a missing one becomes a missing Error. The title, built
    /// from the year number and architecture, is the deduplication key.
    /// </summary>
    private static List<SystemIssue> CreateVcIssues(IEnumerable<VCRedistVersion> versions)
    {
        var issues = new List<SystemIssue>();

        foreach (var version in versions)
        {
            if (version.IsInstalled && version.IsCompliant)
                continue;

            issues.Add(new SystemIssue
            {
                Title = $"VC++ {(int)version.Year} {version.Architecture}",
                Category = version.IsInstalled ? IssueCategory.VCRedistOutdated : IssueCategory.VCRedistMissing,
                Severity = version.IsInstalled ? IssueSeverity.Warning : IssueSeverity.Error,
                Description = version.IsInstalled
                    ? $"已安装 {version.InstalledVersion}，最低要求为 {version.MinimumRequiredVersion}"
                    : $"未安装 VC++ {(int)version.Year} {version.Architecture}",
                AffectedComponent = $"VC++ {(int)version.Year}",
                SuggestedFix = "安装或修复对应版本的 Visual C++ 运行库。"
            });
        }

        return issues;
    }

    /// <summary>
    /// Only components not installed produce issues, all in the missing category. Legacy runtimes
    /// are Warning with a manual-install hint, and others are Error pointing to the DirectX repair
    /// page.
    /// </summary>
    private static List<SystemIssue> CreateDirectXIssues(IEnumerable<DirectXComponent> components)
    {
        return components
            .Where(component => !component.IsInstalled)
            .Select(component => new SystemIssue
            {
                Title = $"DirectX {component.Name}",
                Category = IssueCategory.DirectXMissing,
                Severity = component.IsLegacyRuntime ? IssueSeverity.Warning : IssueSeverity.Error,
                Description = component.Description,
                AffectedComponent = "DirectX",
                SuggestedFix = component.IsLegacyRuntime
                    ? "当前应用未附带旧版 DirectX 安装包。请安装 Microsoft DirectX End-User Runtimes (June 2010)，然后重新扫描确认。"
                    : "进入 DirectX 修复页面重新扫描并执行修复。"
            })
            .ToList();
    }
}
