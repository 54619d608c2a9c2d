/*
 * Drives a runtime repair page that scans the system, shows the results by scan stage, and repairs
 * missing or outdated VC++, .NET Framework and DirectX components within the current Scope. A full
 * scan runs six stages in a fixed order. The first five stages read system insight results
 * (crashes, system errors, registry, junk files, network) into per-stage buckets, and the sixth
 * gathers runtime issues into Issues. Repair runs the repair steps for the current Scope, then
 * rescans to decide which runtime issues are really fixed. The shared state is two dictionaries
 * keyed by stage name: one holds a count per stage and the other a list of issues per stage.
 * MissingCount, the stage list and the result panel are rebuilt from these dictionaries after
 * every change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using VCRedistFix.Helpers;
using VCRedistFix.Models;
using VCRedistFix.Services;

namespace VCRedistFix.ViewModels;

public partial class RuntimeRepairViewModel : ObservableObject
{
    /// <summary>
    /// The stage names act as keys in _scanItemCounts, _scanIssueBuckets and RepairScanItem, so
    /// renaming one changes which bucket a stage reads and writes. The overview name never gets a
    /// bucket of its own.
    /// </summary>
    private const string OverviewScanName = "概要";
    private const string ApplicationCrashScanName = "应用程序崩溃扫描";
    private const string SystemErrorScanName = "系统错误扫描";
    private const string RegistryScanName = "注册表错误扫描";
    private const string JunkScanName = "垃圾文件扫描";
    private const string NetworkScanName = "网络异常";

    private readonly IVCRedistDetectionService _vcDetection;
    private readonly IDotNetDetectionService _dotNetDetection;
    private readonly IDotNetRepairService _dotNetRepairService;
    private readonly IDirectXService _directXService;
    private readonly IAuthorizationFlowService _authorizationFlowService;
    private readonly ISystemInsightsService _systemInsightsService;
    /// <summary>
    /// RepairDirectXAsync stores the DirectX service's result message here, and RepairAsync clears
    /// it when a repair starts. The final status message appends it only if DirectX issues are
    /// still unfixed after the rescan.
    /// </summary>
    private string? _directXRepairMessage;

    [ObservableProperty]
    private RuntimeRepairScope _scope;

    [ObservableProperty]
    private bool _isScanning;

    [ObservableProperty]
    private bool _isRepairing;

    [ObservableProperty]
    private bool _hasScanResults;

    [ObservableProperty]
    private int _scanProgress;

    [ObservableProperty]
    private int _repairProgress;

    [ObservableProperty]
    private int _missingCount;

    [ObservableProperty]
    private int _repairedCount;

    [ObservableProperty]
    private bool _hasIssues;

    /// <summary>
    /// Holds 1 to 6 while a full scan runs and 0 after a reset. AddRepairScanItem compares it
    /// against each stage's index to disable stages the scan has not reached yet.
    /// </summary>
    [ObservableProperty]
    private int _currentScanStageIndex;

    [ObservableProperty]
    private JunkFileScanSummary? _junkFileSummary;

    /// <summary>
    /// This property and the other Scope-based properties below are computed with no backing field,
    /// so OnScopeChanged raises their change notifications by hand.
    /// </summary>
    public string ModuleTitle => Scope switch
    {
        RuntimeRepairScope.All => "运行库修复",
        RuntimeRepairScope.DirectX => "DirectX 修复",
        RuntimeRepairScope.VCRedist => "C++ 修复",
        RuntimeRepairScope.DotNet => ".NET 修复",
        _ => "运行库修复"
    };

    public string ModuleDescription => Scope switch
    {
        RuntimeRepairScope.All => "集中检测 VC++、.NET、DirectX 运行环境，解决程序无法启动和组件缺失问题。",
        RuntimeRepairScope.DirectX => "检查图形、声音和输入组件，处理游戏启动报错、画面异常和组件加载失败。",
        RuntimeRepairScope.VCRedist => "检测 Visual C++ Redistributable 多版本安装状态，处理 MSVCP 和 VCRUNTIME 相关报错。",
        RuntimeRepairScope.DotNet => "检查 .NET Framework 启用状态和关键组件，解决初始化失败、版本不兼容和加载异常。",
        _ => "统一检测并修复运行库环境。"
    };

    public string ModuleChip => Scope switch
    {
        RuntimeRepairScope.All => "基础依赖",
        RuntimeRepairScope.DirectX => "图形组件",
        RuntimeRepairScope.VCRedist => "VC++ 运行库",
        RuntimeRepairScope.DotNet => "Framework",
        _ => "运行库"
    };

    public string ModuleGlyph => Scope switch
    {
        RuntimeRepairScope.All => "\uE7BA",
        RuntimeRepairScope.DirectX => "\uE7F4",
        RuntimeRepairScope.VCRedist => "\uE8F1",
        RuntimeRepairScope.DotNet => "\uE8D2",
        _ => "\uE7BA"
    };

    public string ModuleCtaText => Scope switch
    {
        RuntimeRepairScope.All => "一键修复运行库",
        RuntimeRepairScope.DirectX => "一键修复DirectX",
        RuntimeRepairScope.VCRedist => "一键修复C++",
        RuntimeRepairScope.DotNet => "一键修复.NET",
        _ => "一键修复运行库"
    };

    public IReadOnlyList<string> ModuleSymptoms => Scope switch
    {
        RuntimeRepairScope.All =>
        [
            "缺少 VC++ 运行库导致程序无法启动",
            "运行时提示 VCRUNTIME、MSVCP 文件缺失",
            ".NET Framework 未启用或版本过旧",
            "DirectX 组件缺失导致游戏打不开",
            "安装包损坏或卸载残留引起异常",
            "多个版本共存导致依赖加载失败"
        ],
        RuntimeRepairScope.DirectX =>
        [
            "游戏提示缺少 d3dx9、d3dx11 系列文件",
            "启动后黑屏、卡顿或渲染失败",
            "手柄、键鼠输入组件加载异常",
            "声音组件缺失导致游戏无声或闪退",
            "旧版游戏在新系统上兼容性异常",
            "DirectDraw、DirectSound 配置不完整"
        ],
        RuntimeRepairScope.VCRedist =>
        [
            "提示缺少 MSVCP140.dll 或 VCRUNTIME140.dll",
            "应用程序无法正常启动 0xc000007b",
            "某个 VC++ 版本安装失败或被卸载",
            "x86 程序缺少 32 位运行库",
            "x64 程序缺少 64 位运行库",
            "运行库修复后仍有残留注册异常"
        ],
        RuntimeRepairScope.DotNet =>
        [
            ".NET Framework 初始化失败或无法加载",
            "旧版程序需要 .NET 3.5 但未启用",
            "版本过旧导致软件只能在低版本环境运行",
            "安装第三方 .NET 程序时提示失败",
            "系统更新后 .NET 组件状态异常",
            "应用程序发生未经处理的异常"
        ],
        _ => Array.Empty<string>()
    };

    public IReadOnlyList<LandingInfoItem> ModuleScopeItems => Scope switch
    {
        RuntimeRepairScope.All =>
        [
            new LandingInfoItem("1", "VC++ 组件", "检查 x86 与 x64 多版本安装状态"),
            new LandingInfoItem("2", ".NET 环境", "确认系统功能启用和版本兼容性"),
            new LandingInfoItem("3", "DirectX 依赖", "识别图形、声音、输入相关组件"),
            new LandingInfoItem("4", "离线资源", "优先使用本地缓存，缺失时提示下载")
        ],
        RuntimeRepairScope.DirectX =>
        [
            new LandingInfoItem("1", "图形 DLL", "检查 D3D、D3DX 与着色器相关文件"),
            new LandingInfoItem("2", "输入组件", "确认 XInput 和控制器依赖状态"),
            new LandingInfoItem("3", "声音组件", "检查 XAudio、DirectSound 组件"),
            new LandingInfoItem("4", "兼容建议", "按系统版本给出修复顺序")
        ],
        RuntimeRepairScope.VCRedist =>
        [
            new LandingInfoItem("1", "历史版本", "覆盖 2005、2008、2010、2012"),
            new LandingInfoItem("2", "新版组件", "覆盖 2013、2015-2022 运行库"),
            new LandingInfoItem("3", "双架构", "同时检查 x86 与 x64 安装状态"),
            new LandingInfoItem("4", "修复顺序", "按依赖优先级安排安装与修复")
        ],
        RuntimeRepairScope.DotNet =>
        [
            new LandingInfoItem("1", "系统功能", "检查 .NET 3.5 启用状态"),
            new LandingInfoItem("2", "运行环境", "检查 .NET 4.x 关键文件"),
            new LandingInfoItem("3", "安装状态", "识别失败安装和残留配置"),
            new LandingInfoItem("4", "修复建议", "按系统版本给出处理路径")
        ],
        _ => Array.Empty<LandingInfoItem>()
    };

    /// <summary>
    /// Both the title and the count follow the selected stage, falling back to the runtime scan
    /// name for the current Scope when nothing is selected.
    /// </summary>
    public string ResultPanelTitle => $"{ResolvedSelectedScanItemName}结果";

    public int ResultIssueCount => GetScanItemCount(ResolvedSelectedScanItemName);

    public string ResultEmptyTitle => $"本次{ResolvedSelectedScanItemName}未发现需要处理的问题";

    public string ResultEmptyDescription => "如果你刚安装了新的软件或游戏，也可以随时重新扫描。";

    public string ScanActionText => $"扫描中 ({ScanProgress}%)";

    /// <summary>
    /// ShowLanding is the exact negation of ShowScanWorkspace, so the page shows either the landing
    /// view or the scan workspace, never both.
    /// </summary>
    public bool ShowLanding => !IsScanning && !IsRepairing && !HasScanResults;

    public bool ShowScanWorkspace => IsScanning || IsRepairing || HasScanResults;

    public bool ShowRepairActions => !IsScanning && !IsRepairing;

    /// <summary>
    /// The junk stage can list category summary rows even when its count is zero, and this check
    /// keeps the empty state hidden in that case.
    /// </summary>
    public bool HasResultIssues => ResultIssueCount > 0 || HasJunkSummaryRows;

    /// <summary>
    /// Counts any issue in the runtime categories, fixed or not, so it reports whether the
    /// dependency scan found runtime issues at all.
    /// </summary>
    public bool HasRepairableIssues => Issues.Any(IsRuntimeIssueVerifiedByRescan);

    public bool ShowResultEmptyState => !IsScanning && !HasResultIssues;

    /// <summary>
    /// MissingCount sums every stage bucket, so issues from the insight stages alone can enable the
    /// repair action.
    /// </summary>
    public bool CanUseRepairAction => !IsScanning && !IsRepairing && MissingCount > 0;

    public bool ShowJunkFileSummary => ResolvedSelectedScanItemName == JunkScanName && JunkFileSummary is not null;

    private bool HasJunkSummaryRows =>
        ResolvedSelectedScanItemName == JunkScanName
        && _scanIssueBuckets.TryGetValue(JunkScanName, out var junkIssues)
        && junkIssues.Any(issue => issue.IsSummary && issue.JunkFileCategory is not null);

    private string CurrentScanItemName => Scope switch
    {
        RuntimeRepairScope.All => "运行库扫描",
        RuntimeRepairScope.DirectX => "DirectX扫描",
        RuntimeRepairScope.VCRedist => "C++扫描",
        RuntimeRepairScope.DotNet => ".NET扫描",
        _ => "运行库扫描"
    };

    /// <summary>
    /// A blank selection falls back to the runtime scan name for the current Scope. For example,
    /// with Scope DotNet and no selection, this returns ".NET扫描".
    /// </summary>
    private string ResolvedSelectedScanItemName =>
        !string.IsNullOrWhiteSpace(SelectedScanItemName) ? SelectedScanItemName : CurrentScanItemName;

    private string CurrentScanItemGlyph => ModuleGlyph;

    /// <summary>
    /// These Page and Landing aliases forward to the Module properties and are notified together
    /// with them in OnScopeChanged.
    /// </summary>
    public string PageTitle => ModuleTitle;

    public string PageDescription => ModuleDescription;

    public string FocusChip => ModuleChip;

    public string LandingGlyph => ModuleGlyph;

    public string LandingCtaText => ModuleCtaText;

    public IReadOnlyList<string> LandingSymptoms => ModuleSymptoms;

    public IReadOnlyList<LandingInfoItem> LandingScopeItems => ModuleScopeItems;

    public string EmptyStateTitle => Scope switch
    {
        RuntimeRepairScope.All => "先执行一次运行库扫描",
        RuntimeRepairScope.DirectX => "先检查 DirectX 组件状态",
        RuntimeRepairScope.VCRedist => "先检查 C++ 运行库版本",
        RuntimeRepairScope.DotNet => "先检查 .NET Framework 安装情况",
        _ => "先开始扫描"
    };

    public string EmptyStateDescription => Scope switch
    {
        RuntimeRepairScope.All => "扫描结果会把 VC++、.NET 与 DirectX 相关问题汇总到同一个工作区。",
        RuntimeRepairScope.DirectX => "适合图形初始化失败、游戏启动报错和输入组件缺失场景。",
        RuntimeRepairScope.VCRedist => "适合 `vcruntime`、`msvcp`、`concrt` 等运行库缺失场景。",
        RuntimeRepairScope.DotNet => "适合依赖 .NET Framework 的程序启动失败或组件不完整场景。",
        _ => "扫描后会显示当前范围内的可修复问题。"
    };

    [ObservableProperty]
    private string _statusMessage = "先扫描当前范围，再决定是否修复。";

    [ObservableProperty]
    private string _currentScanTarget = string.Empty;

    [ObservableProperty]
    private string _currentRepairTarget = string.Empty;

    /// <summary>
    /// Holds only the deduplicated runtime issues from the last stage. The insight stages keep
    /// their issues in _scanIssueBuckets instead.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<SystemIssue> _issues = [];

    /// <summary>
    /// Rebuilt from scratch by RefreshRepairScanItems on every relevant change rather than updated
    /// in place.
    /// </summary>
    public ObservableCollection<RepairScanItem> RepairScanItems { get; } = [];

    [ObservableProperty]
    private string _lastScanTime = "尚未扫描";

    [ObservableProperty]
    private string _selectedScanItemName = string.Empty;

    /// <summary>
    /// Holds the issues shown for the selected stage, or all buckets when the selection is the
    /// overview name. UpdateResultPanelIssues refills it.
    /// </summary>
    public ObservableCollection<SystemIssue> ResultIssues { get; } = [];

    /// <summary>
    /// Both dictionaries use ordinal comparison and are keyed by the stage name constants or
    /// CurrentScanItemName. GetScanItemCount treats a missing key as a count of 0.
    /// </summary>
    private readonly Dictionary<string, int> _scanItemCounts = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<SystemIssue>> _scanIssueBuckets = new(StringComparer.Ordinal);

    public RuntimeRepairViewModel(
        IVCRedistDetectionService vcDetection,
        IDotNetDetectionService dotNetDetection,
        IDotNetRepairService dotNetRepairService,
        IDirectXService directXService,
        IAuthorizationFlowService authorizationFlowService,
        ISystemInsightsService systemInsightsService)
    {
        _vcDetection = vcDetection;
        _dotNetDetection = dotNetDetection;
        _dotNetRepairService = dotNetRepairService;
        _directXService = directXService;
        _authorizationFlowService = authorizationFlowService;
        _systemInsightsService = systemInsightsService;
        // Setting the selection here runs OnSelectedScanItemNameChanged, so the result panel is in
        // a valid state before any scan happens.
        SelectedScanItemName = CurrentScanItemName;
        RefreshRepairScanItems();
    }

    /// <summary>
    /// The runtime stage name depends on Scope, so the selection is moved to the new name before
    /// the stage list is rebuilt, and every property derived from Scope is notified.
    /// </summary>
    partial void OnScopeChanged(RuntimeRepairScope value)
    {
        SelectedScanItemName = CurrentScanItemName;
        OnPropertyChanged(nameof(PageTitle));
        OnPropertyChanged(nameof(PageDescription));
        OnPropertyChanged(nameof(FocusChip));
        OnPropertyChanged(nameof(LandingGlyph));
        OnPropertyChanged(nameof(LandingCtaText));
        OnPropertyChanged(nameof(LandingSymptoms));
        OnPropertyChanged(nameof(LandingScopeItems));
        OnPropertyChanged(nameof(EmptyStateTitle));
        OnPropertyChanged(nameof(EmptyStateDescription));
        OnPropertyChanged(nameof(ModuleTitle));
        OnPropertyChanged(nameof(ModuleDescription));
        OnPropertyChanged(nameof(ModuleChip));
        OnPropertyChanged(nameof(ModuleGlyph));
        OnPropertyChanged(nameof(ModuleCtaText));
        OnPropertyChanged(nameof(ModuleSymptoms));
        OnPropertyChanged(nameof(ModuleScopeItems));
        OnPropertyChanged(nameof(ResultPanelTitle));
        OnPropertyChanged(nameof(ResultIssueCount));
        OnPropertyChanged(nameof(ResultEmptyTitle));
        OnPropertyChanged(nameof(HasResultIssues));
        RefreshRepairScanItems();
    }

    /// <summary>
    /// The stage list is rebuilt when scanning starts or stops because the disabled state of each
    /// stage depends on IsScanning.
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

    partial void OnHasScanResultsChanged(bool value)
    {
        NotifyWorkspaceState();
    }

    partial void OnScanProgressChanged(int value)
    {
        OnPropertyChanged(nameof(ScanActionText));
    }

    /// <summary>
    /// MissingCount feeds the overview item's count, the repair action's enabled state and the
    /// result panel, so all three are refreshed here.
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

    /// <summary>
    /// Changing the selection refills ResultIssues for the new stage, then updates the titles, the
    /// counts and the highlighted stage item.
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

    /// <summary>
    /// Recomputes the visibility and enabled flags that depend on the scanning, repairing, results
    /// and issue state.
    /// </summary>
    private void NotifyWorkspaceState()
    {
        OnPropertyChanged(nameof(ShowLanding));
        OnPropertyChanged(nameof(ShowScanWorkspace));
        OnPropertyChanged(nameof(ShowResultEmptyState));
        OnPropertyChanged(nameof(CanUseRepairAction));
        OnPropertyChanged(nameof(ShowRepairActions));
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
    /// The Scope change runs first, so the reset picks up the new Scope's runtime stage name as the
    /// selection.
    /// </summary>
    public void SetScope(RuntimeRepairScope scope)
    {
        Scope = scope;
        ResetScanWorkspace();
    }

    /// <summary>
    /// Runs all six stages in sequence, and the whole scan stops at the first stage that throws.
    /// The IsScanning guard turns a second call during a scan into a no-op.
    /// </summary>
    [RelayCommand]
    public async Task StartScanAsync()
    {
        // This count must match the stage count in RunRepairScanStageAsync and the number of stage
        // items built by RefreshRepairScanItems.
        const int fullScanStageCount = 6;
        if (IsScanning)
        {
            return;
        }

        try
        {
            // IsScanning is set before the reset so that the stage items rebuilt during the reset
            // already show the later stages as disabled.
            IsScanning = true;
            ResetScanWorkspace();
            // The reset clears HasScanResults, so it is set again here to switch the page to the
            // scan workspace while the scan runs.
            HasScanResults = true;
            LastScanTime = "扫描中";
            StatusMessage = $"正在按队列执行{CurrentScanItemName}...";

            await RunRepairScanStageAsync(
                1,
                ApplicationCrashScanName,
                "正在扫描应用程序崩溃...",
                async () =>
                {
                    var details = await _systemInsightsService.GetApplicationCrashDetailsAsync();
                    SetScanDetails(ApplicationCrashScanName, details);
                });

            await RunRepairScanStageAsync(
                2,
                SystemErrorScanName,
                "正在扫描系统错误...",
                async () =>
                {
                    var details = await _systemInsightsService.GetSystemErrorDetailsAsync();
                    SetScanDetails(SystemErrorScanName, details);
                });

            await RunRepairScanStageAsync(
                3,
                RegistryScanName,
                "正在扫描注册表错误...",
                async () =>
                {
                    var details = await _systemInsightsService.GetRegistryIssueDetailsAsync();
                    SetScanDetails(RegistryScanName, details);
                });

            await RunRepairScanStageAsync(
                4,
                JunkScanName,
                "正在扫描垃圾文件...",
                async () =>
                {
                    // Progress<T> posts its callbacks through the captured synchronization
                    // context, so a partial report can arrive after the final result. This flag
                    // stops such a late report from overwriting the final details.
                    var finalDetailsApplied = false;
                    var progressDetails = new Progress<SystemInsightDetails>(current =>
                    {
                        if (!finalDetailsApplied)
                        {
                            SetScanDetails(JunkScanName, current);
                        }
                    });
                    var details = await _systemInsightsService.GetJunkFileDetailsAsync(progressDetails);
                    finalDetailsApplied = true;
                    SetScanDetails(JunkScanName, details);
                });

            await RunRepairScanStageAsync(
                5,
                NetworkScanName,
                "正在扫描网络异常...",
                async () =>
                {
                    var details = await _systemInsightsService.GetNetworkIssueDetailsAsync();
                    SetScanDetails(NetworkScanName, details);
                });

            // The runtime stage is named after the current Scope and runs only the scan steps for
            // that Scope, so its bucket key changes with Scope.
            await RunRepairScanStageAsync(
                6,
                CurrentScanItemName,
                $"正在执行{CurrentScanItemName}...",
                async () =>
                {
                    // Results from all steps are collected first and applied once, so ApplyIssues
                    // deduplicates across VC++, .NET and DirectX.
                    var aggregate = new List<SystemIssue>();
                    var steps = GetScanSteps();
                    foreach (var step in steps)
                    {
                        CurrentScanTarget = step.Step;
                        aggregate.AddRange(await step.Scan());
                    }

                    ApplyIssues(aggregate);
                });

            // The stage index is set past the last stage and the selection goes back to the
            // runtime stage, so the panel ends on the runtime results.
            CurrentScanStageIndex = fullScanStageCount;
            SelectedScanItemName = CurrentScanItemName;
            ScanProgress = 100;
            LastScanTime = $"最近一次扫描: {DateTime.Now:yyyy-MM-dd HH:mm}";
            CurrentScanTarget = "扫描完成";
            // A .NET detection that could not run takes priority in the status message over the
            // found-issue count.
            var dotNetReason = GetDotNetDetectionUnavailableReason();
            StatusMessage = dotNetReason is not null
                ? ".NET Framework 检测不可用：" + dotNetReason
                : HasIssues
                    ? $"发现 {MissingCount} 个问题，可继续修复。"
                    : "当前范围未发现问题。";
        }
        catch (Exception ex)
        {
            // On failure, the buckets filled by earlier stages stay in place and HasScanResults
            // stays true, but the scan time and progress are reset.
            Serilog.Log.Error(ex, "[RUNTIME SCAN] Scan failed");
            StatusMessage = "扫描失败: " + ex.Message;
            LastScanTime = "尚未扫描";
            ScanProgress = 0;
        }
        finally
        {
            // Runs on success and failure alike, so the re-entry guard is always released.
            IsScanning = false;
        }
    }

    /// <summary>
    /// A lighter scan that runs only the runtime scan steps for the current Scope, with none of the
    /// insight stages. It uses the same re-entry guard and the same workspace reset as
    /// StartScanAsync.
    /// </summary>
    public async Task ScanRuntimeDependenciesAsync()
    {
        if (IsScanning)
        {
            return;
        }

        try
        {
            IsScanning = true;
            ResetScanWorkspace();
            HasScanResults = true;
            LastScanTime = "扫描中";
            StatusMessage = "正在检测 VC++、.NET 和 DirectX 依赖...";

            var steps = GetScanSteps();
            var aggregate = new List<SystemIssue>();

            for (var index = 0; index < steps.Count; index++)
            {
                var step = steps[index];
                CurrentScanTarget = step.Step;
                // Progress is set before and after each step. For example, with three steps in
                // Scope All it moves 0, 33, 33, 67, 67 and then 100.
                ScanProgress = (int)Math.Round(index / (double)steps.Count * 100);
                aggregate.AddRange(await step.Scan());
                ScanProgress = (int)Math.Round((index + 1) / (double)steps.Count * 100);
            }

            ApplyIssues(aggregate);
            // Only the first stage index is used here, so while this scan runs, stage items with
            // an index above 1 stay disabled.
            CurrentScanStageIndex = 1;
            SelectedScanItemName = CurrentScanItemName;
            ScanProgress = 100;
            LastScanTime = $"最近一次扫描：{DateTime.Now:yyyy-MM-dd HH:mm}";
            CurrentScanTarget = "依赖检测完成";
            // Both the message's count and repairability are judged by runtime categories only.
            StatusMessage = HasRepairableIssues
                ? $"真实检测发现 {Issues.Count(IsRuntimeIssueVerifiedByRescan)} 个可处理的运行库问题。"
                : "真实检测未发现可自动修复的运行库问题。";
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "[RUNTIME SCAN] Dependency-only scan failed");
            StatusMessage = "运行库检测失败：" + ex.Message;
            LastScanTime = "尚未扫描";
            ScanProgress = 0;
        }
        finally
        {
            IsScanning = false;
        }
    }

    /// <summary>
    /// Repairs only when there are issues and no repair is running. Authorization is checked before
    /// any repair state changes, so a refusal leaves the page untouched.
    /// </summary>
    [RelayCommand]
    public async Task RepairAsync()
    {
        if (IsRepairing || !HasIssues)
        {
            return;
        }

        // The main window, which can be null, is passed as the owner for the authorization flow.
        var window = System.Windows.Application.Current?.MainWindow;
        var authorized = await _authorizationFlowService.EnsureAuthorizedAsync(window);
        if (!authorized)
        {
            Serilog.Log.Information("[RUNTIME REPAIR] Repair cancelled because device is not authorized");
            return;
        }

        try
        {
            IsRepairing = true;
            // Progress starts at 6 and then climbs through per-step ranges, followed by 92 for
            // verification and 100 at the end.
            RepairProgress = 6;
            RepairedCount = 0;
            _directXRepairMessage = null;
            StatusMessage = "正在修复当前范围内的问题...";
            var steps = GetRepairSteps();

            for (var index = 0; index < steps.Count; index++)
            {
                var step = steps[index];
                CurrentRepairTarget = step.Step;
                // Each step starts at a floor in the 14 to 70 range and ends at a target in the 38
                // to 88 range. With three steps, progress runs 14, 55, 55, 71, 71 and then 88.
                // Math.Max keeps the bar from moving backwards.
                var minStepProgress = CalculateRepairStepProgress(index, steps.Count, minProgress: 14, maxProgress: 70);
                var stepTargetProgress = CalculateRepairStepProgress(index + 1, steps.Count, minProgress: 38, maxProgress: 88);
                RepairProgress = Math.Max(RepairProgress, minStepProgress);
                await step.Repair();
                RepairProgress = Math.Max(RepairProgress, stepTargetProgress);
            }

            CurrentRepairTarget = "验证修复结果";
            RepairProgress = Math.Max(RepairProgress, 92);
            // The rescan runs after every repair step, so issues marked fixed without real effect
            // get reverted and DirectX issues get their final state.
            await VerifyRepairResultsAsync();
            // Rebuilds the runtime bucket so its count leaves out issues now fixed, then
            // recomputes MissingCount and HasIssues.
            UpdateCurrentTargetBucket();
            RefreshScanTotals();
            HasScanResults = true;
            RepairProgress = 100;
            // DirectX repair does not mark issues fixed itself, so this count comes only from the
            // rescan.
            var unresolvedDirectXCount = Issues.Count(issue =>
                (issue.Category is IssueCategory.DirectXMissing or IssueCategory.DirectXCorrupt) && !issue.IsFixed);

            // When DirectX issues remain and the service returned a message, that message wins.
            // Otherwise the text reports RepairedCount, which here reflects the rescan.
            StatusMessage = unresolvedDirectXCount > 0 && !string.IsNullOrWhiteSpace(_directXRepairMessage)
                ? $"DirectX 复检后仍有 {unresolvedDirectXCount} 项未修复。{_directXRepairMessage}"
                : RepairedCount > 0
                    ? $"修复完成，本次共处理 {RepairedCount} 个问题。"
                    : "修复完成。";
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "[RUNTIME REPAIR] Repair failed");
            StatusMessage = "修复失败: " + ex.Message;
        }
        finally
        {
            // Runs even on failure, so a later repair is not blocked and the repair target text is
            // cleared.
            IsRepairing = false;
            CurrentRepairTarget = string.Empty;
        }
    }

    /// <summary>
    /// Ignores a null item and the overview item, so clicking the overview does not change the
    /// selected stage.
    /// </summary>
    [RelayCommand]
    private void SelectRepairScanItem(RepairScanItem? item)
    {
        if (item is null || item.IsOverview)
        {
            return;
        }

        SelectedScanItemName = item.Key;
    }

    /// <summary>
    /// A non-positive total returns the minimum. Otherwise the completed fraction is clamped to 0
    /// through 1 and mapped linearly. For example, 1 of 3 steps in the 38 to 88 range gives 38 +
    /// round(16.67) = 55.
    /// </summary>
    private static int CalculateRepairStepProgress(int completedSteps, int totalSteps, int minProgress, int maxProgress)
    {
        if (totalSteps <= 0)
        {
            return minProgress;
        }

        var ratio = Math.Clamp(completedSteps / (double)totalSteps, 0, 1);
        return minProgress + (int)Math.Round((maxProgress - minProgress) * ratio);
    }

    /// <summary>
    /// Each single-runtime Scope gets one step. Scope All and any other value get VC++, then .NET,
    /// then DirectX, in that order.
    /// </summary>
    private List<(string Step, Func<Task<List<SystemIssue>>> Scan)> GetScanSteps()
    {
        return Scope switch
        {
            RuntimeRepairScope.DirectX => [("检查 DirectX 组件", ScanDirectXAsync)],
            RuntimeRepairScope.VCRedist => [("检查 C++ 运行库", ScanVcRedistAsync)],
            RuntimeRepairScope.DotNet => [("检查 .NET Framework", ScanDotNetAsync)],
            _ => [("检查 C++ 运行库", ScanVcRedistAsync), ("检查 .NET Framework", ScanDotNetAsync), ("检查 DirectX 组件", ScanDirectXAsync)]
        };
    }

    /// <summary>
    /// Mirrors the scan steps for each Scope, so the repair order matches the scan order.
    /// </summary>
    private List<(string Step, Func<Task> Repair)> GetRepairSteps()
    {
        return Scope switch
        {
            RuntimeRepairScope.DirectX => [("修复 DirectX 组件", RepairDirectXAsync)],
            RuntimeRepairScope.VCRedist => [("修复 C++ 运行库", RepairVcAsync)],
            RuntimeRepairScope.DotNet => [("修复 .NET Framework", RepairDotNetAsync)],
            _ => [("修复 C++ 运行库", RepairVcAsync), ("修复 .NET Framework", RepairDotNetAsync), ("修复 DirectX 组件", RepairDirectXAsync)]
        };
    }

    /// <summary>
    /// Turns every version that is missing or not compliant into an issue. An installed but
    /// non-compliant version becomes Outdated with Warning severity, and a missing one becomes
    /// Missing with Error severity. The title built from year and architecture is the key used for
    /// deduplication and rescan matching.
    /// </summary>
    private async Task<List<SystemIssue>> ScanVcRedistAsync()
    {
        var versions = await _vcDetection.DetectInstalledVersionsAsync();
        return versions
            .Where(version => !version.IsInstalled || !version.IsCompliant)
            .Select(version => new SystemIssue
            {
                Title = $"VC++ {(int)version.Year} {version.Architecture}",
                Category = version.IsInstalled ? IssueCategory.VCRedistOutdated : IssueCategory.VCRedistMissing,
                Severity = version.IsInstalled ? IssueSeverity.Warning : IssueSeverity.Error,
                Description = version.IsInstalled
                    ? $"已安装 {version.InstalledVersion}，最低要求为 {version.MinimumRequiredVersion}"
                    : $"未安装 VC++ {(int)version.Year} {version.Architecture}",
                AffectedComponent = $"VC++ {(int)version.Year}",
                SuggestedFix = "安装或修复对应版本的 Visual C++ 运行库。"
            })
            .ToList();
    }

    /// <summary>
    /// Building the .NET issues is left entirely to DotNetRuntimeHelper, which works on the
    /// detection result.
    /// </summary>
    private async Task<List<SystemIssue>> ScanDotNetAsync()
    {
        return DotNetRuntimeHelper.CreateIssues(await _dotNetDetection.DetectAsync());
    }

    /// <summary>
    /// Only components that are not installed produce issues, all in the DirectXMissing category.
    /// Legacy runtimes get Warning severity and a suggestion to install them manually, and all
    /// other components get Error severity.
    /// </summary>
    private async Task<List<SystemIssue>> ScanDirectXAsync()
    {
        var components = await _directXService.DetectInstalledComponentsAsync();
        return components
            .Where(component => !component.IsInstalled)
            .Select(component => new SystemIssue
            {
                Title = "DirectX " + component.Name,
                Category = IssueCategory.DirectXMissing,
                Severity = component.IsLegacyRuntime ? IssueSeverity.Warning : IssueSeverity.Error,
                Description = component.Description,
                AffectedComponent = "DirectX",
                SuggestedFix = component.IsLegacyRuntime
                    ? "当前应用未附带旧版 DirectX 安装包。请安装 Microsoft DirectX End-User Runtimes (June 2010)，然后重新扫描确认。"
                    : "执行 DirectX 修复后重新扫描确认结果。"
            })
            .ToList();
    }

    /// <summary>
    /// Skips when no unfixed VC++ issue exists. A missing tool or a failed repair throws, which
    /// aborts the remaining repair steps in RepairAsync.
    /// </summary>
    private async Task RepairVcAsync()
    {
        if (!Issues.Any(issue => issue.Category is IssueCategory.VCRedistMissing or IssueCategory.VCRedistOutdated && !issue.IsFixed))
        {
            return;
        }

        if (!AioRedistHelper.IsAioToolAvailable)
        {
            throw new InvalidOperationException("未找到内置 Visual C++ AIO 修复工具。");
        }

        var result = await AioRedistHelper.RepairAllAsync();
        if (!result.Success)
        {
            throw new InvalidOperationException(result.ErrorMessage ?? "C++ 运行库修复失败。");
        }

        // Marks all VC++ issues fixed as soon as the tool reports success. The later rescan can
        // reverse this for versions that are still missing.
        MarkIssuesFixed(issue => issue.Category is IssueCategory.VCRedistMissing or IssueCategory.VCRedistOutdated);
    }

    /// <summary>
    /// Skips when no unfixed .NET Missing or Outdated issue exists. A failure throws, which ends
    /// the repair loop in RepairAsync.
    /// </summary>
    private async Task RepairDotNetAsync()
    {
        if (!Issues.Any(issue => issue.Category is IssueCategory.DotNetMissing or IssueCategory.DotNetOutdated && !issue.IsFixed))
        {
            return;
        }

        var progress = new Progress<string>(message => Serilog.Log.Information("[DOTNET REPAIR] {Message}", message));
        var result = await _dotNetRepairService.RepairAsync(progress);
        if (!result.Success)
        {
            throw new InvalidOperationException(result.ErrorMessage ?? ".NET 修复失败");
        }

        MarkIssuesFixed(issue => issue.Category is IssueCategory.DotNetMissing or IssueCategory.DotNetOutdated);

        // RepairAsync overwrites this message when it writes its final status at the end of the
        // repair.
        if (result.RestartRequired)
        {
            StatusMessage = ".NET 修复完成，部分修复需要重启后完全生效。";
        }
    }

    /// <summary>
    /// Unlike the other repair steps, a failure here does not throw. The message is kept for the
    /// final status and the issues are left for the rescan to settle.
    /// </summary>
    private async Task RepairDirectXAsync()
    {
        if (!Issues.Any(issue => issue.Category is IssueCategory.DirectXMissing or IssueCategory.DirectXCorrupt && !issue.IsFixed))
        {
            return;
        }

        var result = await _directXService.RepairAsync();
        _directXRepairMessage = result.Message;
        if (!result.Success)
        {
            StatusMessage = result.Message;
        }
    }

    /// <summary>
    /// Rescans only the runtimes in the current Scope and compares the results with the existing
    /// runtime issues by Title.
    /// </summary>
    private async Task VerifyRepairResultsAsync()
    {
        var verifyIssues = new List<SystemIssue>();

        if (Scope is RuntimeRepairScope.All or RuntimeRepairScope.VCRedist)
        {
            verifyIssues.AddRange(await ScanVcRedistAsync());
        }

        if (Scope is RuntimeRepairScope.All or RuntimeRepairScope.DotNet)
        {
            verifyIssues.AddRange(await ScanDotNetAsync());
        }

        if (Scope is RuntimeRepairScope.All or RuntimeRepairScope.DirectX)
        {
            verifyIssues.AddRange(await ScanDirectXAsync());
        }

        foreach (var issue in Issues.Where(IsRuntimeIssueVerifiedByRescan))
        {
            // An issue counts as still present if any rescan result has the same Title. The
            // comparison is exact and case-sensitive, unlike the case-insensitive grouping in
            // ApplyIssues.
            var stillPresent = verifyIssues.Any(item => item.Title == issue.Title);
            var wasFixed = issue.IsFixed;
            // The rescan decides the final state, which can reverse an earlier MarkIssuesFixed.
            // RepairedCount grows on a transition from unfixed to fixed and shrinks on the
            // reverse, so a fix is never counted twice and a reversed one is not counted.
            issue.IsFixed = !stillPresent;
            if (!wasFixed && issue.IsFixed)
            {
                RepairedCount++;
            }
            else if (wasFixed && !issue.IsFixed)
            {
                RepairedCount--;
            }
        }
    }

    /// <summary>
    /// Lists the six runtime categories that repair and rescan handle. DotNetCorrupt and
    /// DotNetUnavailable are not among them.
    /// </summary>
    private static bool IsRuntimeIssueVerifiedByRescan(SystemIssue issue)
    {
        return issue.Category is IssueCategory.VCRedistMissing or IssueCategory.VCRedistOutdated
            or IssueCategory.DotNetMissing or IssueCategory.DotNetOutdated
            or IssueCategory.DirectXMissing or IssueCategory.DirectXCorrupt;
    }

    /// <summary>
    /// Skips issues that are already fixed, so calling this twice does not count the same issue
    /// twice.
    /// </summary>
    private void MarkIssuesFixed(Func<SystemIssue, bool> predicate)
    {
        foreach (var issue in Issues.Where(predicate).Where(issue => !issue.IsFixed))
        {
            issue.IsFixed = true;
            RepairedCount++;
        }
    }

    /// <summary>
    /// Replaces Issues with one issue per Title, compared case-insensitively and keeping the first
    /// issue seen. The result is sorted by severity weight from highest to lowest, then by Title.
    /// </summary>
    private void ApplyIssues(IEnumerable<SystemIssue> issues)
    {
        Issues.Clear();

        foreach (var issue in issues
            .GroupBy(item => item.Title, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderByDescending(item => GetSeverityWeight(item.Severity))
            .ThenBy(item => item.Title))
        {
            Issues.Add(issue);
        }

        UpdateCurrentTargetBucket();
        RefreshScanTotals();
    }

    /// <summary>
    /// The overview item comes first and carries MissingCount. It is followed by the six stage
    /// items in stage order, and the last one is named and shown according to the current Scope.
    /// </summary>
    private void RefreshRepairScanItems()
    {
        RepairScanItems.Clear();
        RepairScanItems.Add(new RepairScanItem(
            "\uE946",
            OverviewScanName,
            OverviewScanName,
            MissingCount,
            false,
            isOverview: true,
            isDisabled: false));
        AddRepairScanItem(1, "\uE7BA", ApplicationCrashScanName);
        AddRepairScanItem(2, "\uE7BA", SystemErrorScanName);
        AddRepairScanItem(3, "\uED0C", RegistryScanName);
        AddRepairScanItem(4, "\uE74D", JunkScanName);
        AddRepairScanItem(5, "\uE774", NetworkScanName);
        AddRepairScanItem(6, CurrentScanItemGlyph, CurrentScanItemName);
    }

    /// <summary>
    /// Selects the stage and shows its phase text before running it, so the panel follows the scan
    /// as it moves from stage to stage.
    /// </summary>
    private async Task RunRepairScanStageAsync(int stageIndex, string scanName, string phase, Func<Task> stageAction)
    {
        const int fullScanStageCount = 6;

        CurrentScanStageIndex = stageIndex;
        SelectedScanItemName = scanName;
        CurrentScanTarget = phase;
        StatusMessage = phase;
        // Progress moves from (stage - 1) / 6 to stage / 6. For example, stage 4 moves from 50 to
        // 67, since 66.67 is rounded.
        ScanProgress = (int)Math.Round((stageIndex - 1) / (double)fullScanStageCount * 100);
        await stageAction();
        ScanProgress = (int)Math.Round(stageIndex / (double)fullScanStageCount * 100);
    }

    /// <summary>
    /// Replaces the stage's bucket rather than adding to it, so repeated partial reports keep only
    /// the latest snapshot. The junk summary is taken only from the junk stage.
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
    /// Clears all results and progress, returns the selection to the runtime stage for the current
    /// Scope, and restores the initial status text.
    /// </summary>
    private void ResetScanWorkspace()
    {
        ResetScanBuckets();
        Issues.Clear();
        ResultIssues.Clear();
        JunkFileSummary = null;
        MissingCount = 0;
        RepairedCount = 0;
        HasIssues = false;
        HasScanResults = false;
        ScanProgress = 0;
        RepairProgress = 0;
        CurrentScanStageIndex = 0;
        SelectedScanItemName = CurrentScanItemName;
        CurrentScanTarget = string.Empty;
        CurrentRepairTarget = string.Empty;
        LastScanTime = "尚未扫描";
        StatusMessage = "先扫描当前范围，再决定是否修复。";
        RefreshRepairScanItems();
        NotifyResultPanelState();
    }

    /// <summary>
    /// Clears both stage dictionaries and the junk summary together, so no stage keeps a count
    /// without its issue list or the other way round.
    /// </summary>
    private void ResetScanBuckets()
    {
        _scanItemCounts.Clear();
        _scanIssueBuckets.Clear();
        JunkFileSummary = null;
    }

    /// <summary>
    /// The runtime count leaves out fixed issues and the DotNetUnavailable notice, while the bucket
    /// list keeps both for display.
    /// </summary>
    private void UpdateCurrentTargetBucket()
    {
        _scanItemCounts[CurrentScanItemName] = Issues.Count(issue => !issue.IsFixed && issue.Category != IssueCategory.DotNetUnavailable);
        _scanIssueBuckets[CurrentScanItemName] = Issues.ToList();
    }

    /// <summary>
    /// MissingCount is the sum over all stage buckets. The stage list and the result panel are
    /// refreshed afterwards because both read that total.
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
    /// Rebuilds the result list from either the merged buckets or one stage's bucket. A stage with
    /// no bucket yet gives an empty list.
    /// </summary>
    private void UpdateResultPanelIssues()
    {
        ResultIssues.Clear();

        var scopedIssues = ResolvedSelectedScanItemName == OverviewScanName
            ? _scanIssueBuckets.Values.SelectMany(items => items)
            : _scanIssueBuckets.TryGetValue(ResolvedSelectedScanItemName, out var items)
                ? items
                : Enumerable.Empty<SystemIssue>();

        // Junk category summary rows come first, then higher severity. Summary rows are then
        // ordered by their category value, and everything else by Title.
        foreach (var issue in scopedIssues
            .OrderByDescending(item => item.IsSummary && item.JunkFileCategory is not null)
            .ThenByDescending(item => GetSeverityWeight(item.Severity))
            .ThenBy(item => item.IsSummary && item.JunkFileCategory is not null ? (int)item.JunkFileCategory!.Value : int.MaxValue)
            .ThenBy(item => item.Title))
        {
            ResultIssues.Add(issue);
        }
    }

    /// <summary>
    /// The item is highlighted when it matches the resolved selection. While a scan runs, it is
    /// disabled if its stage has not been reached, for example stage 5 when the scan is on stage 3.
    /// </summary>
    private void AddRepairScanItem(int stageIndex, string glyph, string name)
    {
        RepairScanItems.Add(new RepairScanItem(
            glyph,
            name,
            name,
            GetScanItemCount(name),
            ResolvedSelectedScanItemName == name,
            isOverview: false,
            isDisabled: IsScanning && stageIndex > CurrentScanStageIndex));
    }

    /// <summary>
    /// The overview name maps to the total. Any other name returns its bucket count, or 0 before
    /// that stage has run.
    /// </summary>
    private int GetScanItemCount(string name)
    {
        if (name == OverviewScanName)
        {
            return MissingCount;
        }

        return _scanItemCounts.TryGetValue(name, out var count) ? count : 0;
    }

    /// <summary>
    /// Keeps only the runtime categories that belong to the current Scope. The .NET filters here
    /// also keep DotNetCorrupt.
    /// </summary>
    private IEnumerable<SystemIssue> FilterIssues(IEnumerable<SystemIssue> issues)
    {
        return Scope switch
        {
            RuntimeRepairScope.DirectX => issues.Where(issue => issue.Category is IssueCategory.DirectXMissing or IssueCategory.DirectXCorrupt),
            RuntimeRepairScope.VCRedist => issues.Where(issue => issue.Category is IssueCategory.VCRedistMissing or IssueCategory.VCRedistOutdated),
            RuntimeRepairScope.DotNet => issues.Where(issue => issue.Category is IssueCategory.DotNetMissing or IssueCategory.DotNetOutdated or IssueCategory.DotNetCorrupt),
            _ => issues.Where(issue => issue.Category is IssueCategory.VCRedistMissing or IssueCategory.VCRedistOutdated or IssueCategory.DotNetMissing or IssueCategory.DotNetOutdated or IssueCategory.DotNetCorrupt or IssueCategory.DirectXMissing or IssueCategory.DirectXCorrupt)
        };
    }

    /// <summary>
    /// Maps severity to a sort weight from 4 for Critical down to 1 for any other value, so higher
    /// severities sort first.
    /// </summary>
    private static int GetSeverityWeight(IssueSeverity severity) => severity switch
    {
        IssueSeverity.Critical => 4,
        IssueSeverity.Error => 3,
        IssueSeverity.Warning => 2,
        _ => 1
    };

    /// <summary>
    /// Returns the description of the first DotNetUnavailable issue, or null when there is none,
    /// and the scan uses it to explain why .NET detection could not run.
    /// </summary>
    private string? GetDotNetDetectionUnavailableReason()
    {
        return Issues.FirstOrDefault(issue => issue.Category == IssueCategory.DotNetUnavailable)?.Description;
    }
}
