/*
 * Drives a six-stage diagnostic scan and a follow-up repair for a WPF page. StartScanAsync runs
 * the stages in a fixed order through RunDllRepairStageAsync. Each stage stores a count and an
 * issue list under its scan name, via SetScanDetails or ApplyIssues. RefreshScanTotals then sums
 * every count into MissingCount and rebuilds the sidebar items and the result panel. RepairAsync
 * works only on the DLL stage's issues: it asks for authorization, repairs the system-file issues
 * one at a time, makes a single DirectX repair call, then reruns DLL detection and replaces that
 * stage's results. Most display properties are computed, so the partial change hooks raise their
 * notifications by hand.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using VCRedistFix.Models;
using VCRedistFix.Services;

namespace VCRedistFix.ViewModels;

public partial class DllRepairViewModel : ObservableObject
{
    /// <summary>
    /// Used as the divisor for scan progress and as the final stage index, so it must match the six
    /// RunDllRepairStageAsync calls and the stage numbers passed to AddRepairScanItem.
    /// </summary>
    private const int DllScanStageCount = 6;
    /// <summary>
    /// Short pause after each stage finishes, awaited before the next stage starts.
    /// </summary>
    private const int StageTransitionDelayMs = 60;
    /// <summary>
    /// Key of the sidebar's aggregate entry; it never gets a dictionary entry. GetScanItemCount
    /// maps it to MissingCount, and UpdateResultPanelIssues maps it to the union of all buckets.
    /// </summary>
    private const string OverviewScanName = "概要";
    private const string ApplicationCrashScanName = "应用程序崩溃扫描";
    private const string SystemErrorScanName = "系统错误扫描";
    private const string RegistryScanName = "注册表错误扫描";
    private const string JunkScanName = "垃圾文件扫描";
    private const string NetworkScanName = "网络异常";
    private const string DllScanName = "系统DLL扫描";

    private readonly IDllScannerService _dllScanner;
    private readonly ISystemRepairService _systemRepair;
    private readonly IDirectXService _directXService;
    private readonly IAuthorizationFlowService _authorizationFlowService;
    private readonly ISystemInsightsService _systemInsightsService;
    /// <summary>
    /// Per-stage issue counts keyed by the scan-name constants. For the insight stages the count
    /// comes from details.Count, not from the list length, so it can differ from the bucket size.
    /// The values are summed into MissingCount.
    /// </summary>
    private readonly Dictionary<string, int> _scanItemCounts = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-stage issue lists that feed ResultIssues. These lists are replaced whole on each update,
    /// never merged.
    /// </summary>
    private readonly Dictionary<string, List<SystemIssue>> _scanIssueBuckets = new(StringComparer.Ordinal);

    [ObservableProperty] private bool _isScanning;
    [ObservableProperty] private bool _isRepairing;
    [ObservableProperty] private int _scanProgress;
    [ObservableProperty] private int _missingCount;
    [ObservableProperty] private int _repairedCount;
    [ObservableProperty] private bool _hasIssues;
    [ObservableProperty] private bool _hasScanResults;
    [ObservableProperty] private int _repairProgress;
    [ObservableProperty] private int _currentScanStageIndex;
    [ObservableProperty] private string _statusMessage = "请先重新扫描当前项目，再决定是否开始修复。";
    [ObservableProperty] private string _currentScanTarget = string.Empty;
    /// <summary>
    /// Holds only the deduplicated DLL-stage issues. RepairAsync reads its fix candidates from
    /// here.
    /// </summary>
    [ObservableProperty] private ObservableCollection<SystemIssue> _dllIssues = [];
    [ObservableProperty] private string _currentRepairTarget = string.Empty;
    [ObservableProperty] private string _lastScanTime = "尚未扫描";
    [ObservableProperty] private string _selectedScanItemName = DllScanName;
    [ObservableProperty] private JunkFileScanSummary? _junkFileSummary;

    public string ModuleTitle => "系统DLL修复";
    public string ModuleDescription => "检查系统 DLL、程序依赖 DLL 和组件注册状态，解决缺失、损坏或无法加载的问题。";
    public string ModuleChip => "系统文件";
    public string ModuleGlyph => "\uE943";
    public string ModuleCtaText => "一键修复DLL错误";
    public string ResultPanelTitle => $"{SelectedScanItemName}结果";
    /// <summary>
    /// Reads the stored stage count rather than ResultIssues.Count, so it agrees with the sidebar
    /// badge.
    /// </summary>
    public int ResultIssueCount => GetScanItemCount(SelectedScanItemName);
    public string ResultEmptyTitle => $"本次{SelectedScanItemName}未发现需要处理的问题";
    public string ResultEmptyDescription => "如果你刚安装了新的软件或游戏，也可以随时重新扫描。";
    public string ScanActionText => $"扫描中 ({ScanProgress}%)";
    public bool ShowLanding => !IsScanning && !IsRepairing && !HasScanResults;
    public bool ShowScanWorkspace => IsScanning || IsRepairing || HasScanResults;
    /// <summary>
    /// The junk stage can show content when its count is zero, as long as it has category summary
    /// rows.
    /// </summary>
    public bool HasResultIssues => ResultIssueCount > 0 || HasJunkSummaryRows;
    public bool ShowResultEmptyState => !IsScanning && !HasResultIssues;
    /// <summary>
    /// Gated on the total across all six stages, not on DLL issues alone.
    /// </summary>
    public bool CanUseRepairAction => !IsScanning && !IsRepairing && MissingCount > 0;
    public bool ShowJunkFileSummary => SelectedScanItemName == JunkScanName && JunkFileSummary != null;

    private bool HasJunkSummaryRows
    {
        get
        {
            return SelectedScanItemName == JunkScanName &&
                   _scanIssueBuckets.TryGetValue(JunkScanName, out var issues) &&
                   issues.Any(issue => issue.IsSummary && issue.JunkFileCategory.HasValue);
        }
    }

    public ObservableCollection<RepairScanItem> RepairScanItems { get; } = [];
    public ObservableCollection<SystemIssue> ResultIssues { get; } = [];
    public IReadOnlyList<string> ModuleSymptoms { get; } =
    [
        "提示缺少 MSVCP、VCRUNTIME 或 D3DX 文件",
        "启动游戏或软件时弹出 DLL 缺失窗口",
        "系统文件损坏导致应用无法正常加载",
        "组件注册异常引起 0xc000007b 等错误",
        "依赖文件版本不匹配导致程序闪退",
        "安全软件隔离依赖文件后无法恢复"
    ];
    public IReadOnlyList<LandingInfoItem> ModuleScopeItems { get; } =
    [
        new("1", "系统目录校验", "检查 System32 与 SysWOW64 关键依赖"),
        new("2", "常见 DLL 库", "匹配 VC++、DirectX 和程序依赖文件"),
        new("3", "注册状态", "识别组件未注册或注册损坏"),
        new("4", "修复日志", "修复前记录来源、版本和处理动作")
    ];

    // 兼容落地页布局中对 Landing* 命名的绑定，避免每个修复模块复制同一组文本属性。
    public string LandingTitle => ModuleTitle;
    public string LandingDescription => ModuleDescription;
    public string LandingChip => ModuleChip;
    public string LandingGlyph => ModuleGlyph;
    public string LandingCtaText => ModuleCtaText;
    public IReadOnlyList<string> LandingSymptoms => ModuleSymptoms;
    public IReadOnlyList<LandingInfoItem> LandingScopeItems => ModuleScopeItems;

    /// <summary>
    /// ResetState runs here so RepairScanItems already holds its seven entries before the view
    /// first binds.
    /// </summary>
    public DllRepairViewModel(
        IDllScannerService dllScanner,
        ISystemRepairService systemRepair,
        IDirectXService directXService,
        IAuthorizationFlowService authorizationFlowService,
        ISystemInsightsService systemInsightsService)
    {
        _dllScanner = dllScanner;
        _systemRepair = systemRepair;
        _directXService = directXService;
        _authorizationFlowService = authorizationFlowService;
        _systemInsightsService = systemInsightsService;
        ResetState();
    }

    /// <summary>
    /// The scanning flag feeds the landing/workspace switches and the pending state of each sidebar
    /// item, so both must be refreshed.
    /// </summary>
    partial void OnIsScanningChanged(bool value)
    {
        NotifyWorkspaceState();
        RefreshRepairScanItems();
    }

    partial void OnIsRepairingChanged(bool value)
    {
        NotifyWorkspaceState();
    }

    partial void OnScanProgressChanged(int value)
    {
        OnPropertyChanged(nameof(ScanActionText));
    }

    /// <summary>
    /// MissingCount drives the overview badge, the repair button and the result panel, so all three
    /// are refreshed.
    /// </summary>
    partial void OnMissingCountChanged(int value)
    {
        NotifyResultPanelState();
        NotifyWorkspaceState();
        RefreshRepairScanItems();
    }

    partial void OnHasIssuesChanged(bool value)
    {
        NotifyWorkspaceState();
    }

    partial void OnHasScanResultsChanged(bool value)
    {
        NotifyWorkspaceState();
    }

    /// <summary>
    /// Changing the selection rebuilds the result list and the sidebar, so the highlighted entry
    /// and the shown issues stay in step.
    /// </summary>
    partial void OnSelectedScanItemNameChanged(string value)
    {
        UpdateResultPanelIssues();
        NotifyResultPanelState();
        OnPropertyChanged(nameof(ShowJunkFileSummary));
        RefreshRepairScanItems();
    }

    partial void OnCurrentScanStageIndexChanged(int value)
    {
        RefreshRepairScanItems();
    }

    partial void OnJunkFileSummaryChanged(JunkFileScanSummary? value)
    {
        OnPropertyChanged(nameof(ShowJunkFileSummary));
    }

    private void NotifyWorkspaceState()
    {
        OnPropertyChanged(nameof(ShowLanding));
        OnPropertyChanged(nameof(ShowScanWorkspace));
        OnPropertyChanged(nameof(ShowResultEmptyState));
        OnPropertyChanged(nameof(CanUseRepairAction));
    }

    private void NotifyResultPanelState()
    {
        OnPropertyChanged(nameof(ResultPanelTitle));
        OnPropertyChanged(nameof(ResultIssueCount));
        OnPropertyChanged(nameof(ResultEmptyTitle));
        OnPropertyChanged(nameof(HasResultIssues));
        OnPropertyChanged(nameof(ShowResultEmptyState));
    }

    /// <summary>
    /// Returns at once if a scan is running. Any stage that throws skips the remaining stages, but
    /// the buckets filled so far stay visible because HasScanResults remains true.
    /// </summary>
    [RelayCommand]
    public async Task StartScanAsync()
    {
        if (IsScanning)
        {
            return;
        }

        try
        {
            // IsScanning is set before ResetState, because ResetState does not touch it and the
            // sidebar items it rebuilds read it.
            IsScanning = true;
            ResetState();
            HasScanResults = true;
            LastScanTime = "扫描中";
            StatusMessage = "正在按队列扫描系统 DLL 相关项目...";
            // Yields so the UI can render the workspace before the first service call starts.
            await Task.Yield();

            await RunDllRepairStageAsync(1, ApplicationCrashScanName, "正在扫描应用程序崩溃...", async () =>
            {
                var details = await _systemInsightsService.GetApplicationCrashDetailsAsync();
                SetScanDetails(ApplicationCrashScanName, details);
            });

            await RunDllRepairStageAsync(2, SystemErrorScanName, "正在扫描系统错误...", async () =>
            {
                var details = await _systemInsightsService.GetSystemErrorDetailsAsync();
                SetScanDetails(SystemErrorScanName, details);
            });

            await RunDllRepairStageAsync(3, RegistryScanName, "正在扫描注册表错误...", async () =>
            {
                var details = await _systemInsightsService.GetRegistryIssueDetailsAsync();
                SetScanDetails(RegistryScanName, details);
            });

            await RunDllRepairStageAsync(4, JunkScanName, "正在扫描垃圾文件...", async () =>
            {
                // Progress<T> raises its callbacks asynchronously on the captured context, so a
                // late callback could overwrite the final result. This flag stops that once the
                // final details are in.
                var finalDetailsApplied = false;
                var progress = new Progress<SystemInsightDetails>(current =>
                {
                    if (!finalDetailsApplied)
                    {
                        SetScanDetails(JunkScanName, current);
                    }
                });
                var details = await _systemInsightsService.GetJunkFileDetailsAsync(progress);
                finalDetailsApplied = true;
                SetScanDetails(JunkScanName, details);
            });

            await RunDllRepairStageAsync(5, NetworkScanName, "正在扫描网络异常...", async () =>
            {
                var details = await _systemInsightsService.GetNetworkIssueDetailsAsync();
                SetScanDetails(NetworkScanName, details);
            });

            await RunDllRepairStageAsync(6, DllScanName, "正在扫描系统 DLL...", async () =>
            {
                var issues = await _dllScanner.DetectDllIssuesAsync();
                // The DLL stage goes through ApplyIssues rather than SetScanDetails, so it gets
                // deduplication and fills DllIssues.
                ApplyIssues(FilterDllIssues(issues));
            });

            ScanProgress = 100;
            CurrentScanStageIndex = DllScanStageCount;
            // Returns the result panel to the DLL stage, which RunDllRepairStageAsync moved
            // through each stage in turn.
            SelectedScanItemName = DllScanName;
            CurrentScanTarget = "扫描完成";
            LastScanTime = $"最近一次扫描: {DateTime.Now:yyyy-MM-dd HH:mm}";
            StatusMessage = HasIssues
                ? $"发现 {MissingCount} 项问题，可以继续修复。"
                : "当前没有发现 DLL、DirectX 或系统文件问题。";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[DLL SCAN] Scan failed");
            StatusMessage = $"扫描失败: {ex.Message}";
            LastScanTime = "尚未扫描";
            ScanProgress = 0;
        }
        finally
        {
            IsScanning = false;
        }
    }

    /// <summary>
    /// Clears all per-stage data and counters but leaves IsScanning and IsRepairing as they are.
    /// The final two calls make sure the sidebar and result panel reflect the empty state even when
    /// no observable property actually changed.
    /// </summary>
    public void ResetState()
    {
        _scanItemCounts.Clear();
        _scanIssueBuckets.Clear();
        HasScanResults = false;
        HasIssues = false;
        DllIssues.Clear();
        ResultIssues.Clear();
        JunkFileSummary = null;
        MissingCount = 0;
        RepairedCount = 0;
        ScanProgress = 0;
        RepairProgress = 0;
        CurrentScanStageIndex = 0;
        SelectedScanItemName = DllScanName;
        CurrentScanTarget = string.Empty;
        CurrentRepairTarget = string.Empty;
        LastScanTime = "尚未扫描";
        StatusMessage = "请先重新扫描当前项目，再决定是否开始修复。";
        RefreshRepairScanItems();
        NotifyResultPanelState();
    }

    [RelayCommand]
    public async Task RepairAsync()
    {
        // HasIssues reflects the total across all stages, so this guard passes even when DllIssues
        // has no unfixed entries.
        if (IsRepairing || !HasIssues)
        {
            return;
        }

        // Owner is null when there is no running Application; it is passed to the authorization
        // flow as is.
        var owner = Application.Current?.MainWindow;
        if (!await _authorizationFlowService.EnsureAuthorizedAsync(owner))
        {
            Log.Information("[DLL REPAIR] Repair cancelled because device is not authorized");
            return;
        }

        try
        {
            IsRepairing = true;
            RepairedCount = 0;
            RepairProgress = 6;
            StatusMessage = "正在修复 DLL、DirectX 关联文件和系统文件...";

            // Issues already marked fixed from an earlier pass are skipped.
            var fixableIssues = DllIssues.Where(issue => !issue.IsFixed).ToList();
            var systemIssues = fixableIssues.Where(IsSystemIssue).ToList();
            var directXIssues = fixableIssues
                .Where(issue => issue.Category is IssueCategory.DirectXOld or IssueCategory.DirectXMissing)
                .ToList();
            string? directXRepairMessage = null;

            if (systemIssues.Count > 0)
            {
                CurrentRepairTarget = "修复系统 DLL 与系统文件";
                for (int i = 0; i < systemIssues.Count; i++)
                {
                    var issue = systemIssues[i];
                    if (await _systemRepair.ExecuteRepairAsync(issue))
                    {
                        issue.IsFixed = true;
                        RepairedCount++;
                    }

                    // Maps the loop onto 12 to 60 percent. For example, with 3 issues the first
                    // step gives 12 + round(1/3 × 48) = 28 and the last gives 60. Math.Max keeps
                    // the bar from moving backwards.
                    var systemProgress = 12 + (int)Math.Round((double)(i + 1) / systemIssues.Count * 48);
                    RepairProgress = Math.Max(RepairProgress, systemProgress);
                }
            }
            // Set unconditionally, so the bar still jumps to 60 when there were no system issues.
            RepairProgress = 60;

            if (directXIssues.Count > 0)
            {
                CurrentRepairTarget = "修复 DirectX 关联文件";
                RepairProgress = 72;
                var directXResult = await _directXService.RepairAsync();
                // A failed DirectX repair keeps its message for the final status; nothing marks
                // DirectX issues fixed here.
                directXRepairMessage = directXResult.Success ? null : directXResult.Message;
            }

            RepairProgress = 85;
            RepairProgress = 92;
            CurrentRepairTarget = "验证修复结果";
            // Reruns DLL detection, so the DLL bucket reflects the actual remaining state. The
            // other stages' counts are untouched and still add into MissingCount.
            var remainingIssues = await ScanIssuesAsync();

            ApplyIssues(remainingIssues);
            RepairProgress = 100;
            // A DirectX failure message takes precedence over the remaining-issue and success
            // messages.
            StatusMessage = directXRepairMessage != null
                ? $"DirectX 复检未通过，未将相关项标记为已修复。{directXRepairMessage}"
                : HasIssues
                    ? $"修复完成，仍有 {MissingCount} 项问题需要继续处理。"
                    : $"修复完成，本次共处理 {RepairedCount} 项问题。";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[DLL REPAIR] Repair failed");
            StatusMessage = $"修复失败: {ex.Message}";
        }
        finally
        {
            // Clears the flag and target even after a failure, so the buttons become usable again.
            IsRepairing = false;
            CurrentRepairTarget = string.Empty;
        }
    }

    /// <summary>
    /// Ignores null and the overview entry, so clicking the aggregate entry never changes the
    /// selection.
    /// </summary>
    [RelayCommand]
    private void SelectRepairScanItem(RepairScanItem? item)
    {
        if (item == null || item.IsOverview)
        {
            return;
        }

        SelectedScanItemName = item.Key;
    }

    private async Task<List<SystemIssue>> ScanIssuesAsync()
    {
        var issues = await _dllScanner.DetectDllIssuesAsync();
        return FilterDllIssues(issues);
    }

    /// <summary>
    /// Sets the stage as current and selected, then moves progress from the stage's start to its
    /// end. For stage 4 of 6: round(3/6 × 100) = 50 before the action, round(4/6 × 100) = 67 after.
    /// </summary>
    private async Task RunDllRepairStageAsync(int stageIndex, string scanName, string phase, Func<Task> stageAction)
    {
        CurrentScanStageIndex = stageIndex;
        SelectedScanItemName = scanName;
        CurrentScanTarget = phase;
        StatusMessage = phase;
        ScanProgress = (int)Math.Round((stageIndex - 1d) / DllScanStageCount * 100);
        await stageAction();
        ScanProgress = (int)Math.Round((double)stageIndex / DllScanStageCount * 100d);
        await Task.Delay(StageTransitionDelayMs);
    }

    /// <summary>
    /// Removes duplicate titles case-insensitively, keeping the first occurrence. The rest are
    /// ordered by severity weight descending, then by title. The stage count excludes fixed issues,
    /// while the bucket keeps them all.
    /// </summary>
    private void ApplyIssues(IEnumerable<SystemIssue> issues)
    {
        DllIssues.Clear();
        foreach (var issue in issues
                     .GroupBy(item => item.Title, StringComparer.OrdinalIgnoreCase)
                     .Select(group => group.First())
                     .OrderByDescending(item => GetSeverityWeight(item.Severity))
                     .ThenBy(item => item.Title))
        {
            DllIssues.Add(issue);
        }

        _scanItemCounts[DllScanName] = DllIssues.Count(issue => !issue.IsFixed);
        _scanIssueBuckets[DllScanName] = DllIssues.ToList();
        
        RefreshScanTotals();
    }

    /// <summary>
    /// Replaces the stage's count and list wholesale. JunkFileSummary is only touched for the junk
    /// stage, including being set to null if the details carry none.
    /// </summary>
    private void SetScanDetails(string scanName, SystemInsightDetails details)
    {
        _scanItemCounts[scanName] = details.Count;
        _scanIssueBuckets[scanName] = details.Issues.ToList();
        if (scanName == JunkScanName)
        {
            JunkFileSummary = details.JunkFileSummary;
        }
        RefreshScanTotals();
    }    

    /// <summary>
    /// Recomputes the total from every stage, then rebuilds the sidebar and result panel, which
    /// both depend on it.
    /// </summary>
    private void RefreshScanTotals()
    {
        MissingCount = _scanItemCounts.Values.Sum();
        HasIssues = MissingCount > 0;
        RefreshRepairScanItems();
        UpdateResultPanelIssues();
        NotifyResultPanelState();
    }

    /// <summary>
    /// The overview merges every bucket; an unknown name yields an empty list. Ordering puts junk
    /// category summary rows first, then sorts by severity descending. Summary rows are then
    /// ordered by their category enum value, with other rows given int.MaxValue, and finally
    /// everything by title.
    /// </summary>
    private void UpdateResultPanelIssues()
    {
        ResultIssues.Clear();
        var issues = SelectedScanItemName == OverviewScanName
            ? _scanIssueBuckets.Values.SelectMany(items => items)
            : _scanIssueBuckets.TryGetValue(SelectedScanItemName, out var items) ? items : [];
        foreach (var issue in issues
                     .OrderByDescending(item => item.IsSummary && item.JunkFileCategory.HasValue)
                     .ThenByDescending(item => GetSeverityWeight(item.Severity))
                     .ThenBy(item => item.IsSummary && item.JunkFileCategory.HasValue ? (int)item.JunkFileCategory!.Value : int.MaxValue)
                     .ThenBy(item => item.Title))
        {
            ResultIssues.Add(issue);
        }
    }

    /// <summary>
    /// Rebuilds the whole collection on every call instead of updating entries. The overview entry
    /// is always placed first and is never flagged as selected.
    /// </summary>
    private void RefreshRepairScanItems()
    {
        RepairScanItems.Clear();
        RepairScanItems.Add(new RepairScanItem("\uE946", OverviewScanName, OverviewScanName, MissingCount, false, true));
        AddRepairScanItem(1, "\uE7BA", ApplicationCrashScanName);
        AddRepairScanItem(2, "\uE7BA", SystemErrorScanName);
        AddRepairScanItem(3, "\uED0C", RegistryScanName);
        AddRepairScanItem(4, "\uE74D", JunkScanName);
        AddRepairScanItem(5, "\uE774", NetworkScanName);
        AddRepairScanItem(6, "\uE943", DllScanName);
    }

    /// <summary>
    /// The scan name is passed twice to the item. The last flag is true only while scanning and
    /// when this stage's number is beyond the current stage index.
    /// </summary>
    private void AddRepairScanItem(int stageIndex, string glyph, string name)
    {
        RepairScanItems.Add(new RepairScanItem(
            glyph,
            name,
            name,
            GetScanItemCount(name),
            SelectedScanItemName == name,
            false,
            IsScanning && stageIndex > CurrentScanStageIndex));
    }
    
    /// <summary>
    /// Stages not yet scanned have no entry and report 0.
    /// </summary>
    private int GetScanItemCount(string name)
    {
        return name == OverviewScanName ? MissingCount : _scanItemCounts.TryGetValue(name, out var count) ? count : 0;
    }

    /// <summary>
    /// Keeps only the DirectX, missing DLL, corrupt DLL and system-file categories from the
    /// scanner's output.
    /// </summary>
    private static List<SystemIssue> FilterDllIssues(IEnumerable<SystemIssue> issues)
    {
        return issues
            .Where(issue => issue.Category is IssueCategory.DirectXOld or IssueCategory.DirectXMissing or IssueCategory.MissingDll or IssueCategory.CorruptDll or IssueCategory.SystemFileCorrupt)
            .ToList();
    }

    /// <summary>
    /// DirectX categories are left out because RepairAsync handles them with one DirectX service
    /// call instead of issue by issue.
    /// </summary>
    private static bool IsSystemIssue(SystemIssue issue)
    {
        return issue.Category is IssueCategory.MissingDll or IssueCategory.CorruptDll or IssueCategory.SystemFileCorrupt;
    }

    /// <summary>
    /// Maps severity to a sort weight from 4 for Critical down to 1; any other value, including an
    /// informational level, weighs 1.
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
}
