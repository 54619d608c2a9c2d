/*
 * Runs a fixed six-stage scan for an error-code evidence page and can hand off repair work to the
 * injected runtime repair view model. StartScanAsync runs five shared environment scans and then
 * the event-log error-code scan. Each stage stores its result in dictionaries keyed by scan
 * display name, and each store recomputes the total count, rebuilds the sidebar item list and
 * refilters the visible issues for the selected item. RepairAsync drives the runtime view model
 * and mirrors its progress while subscribed to its PropertyChanged. Computed display properties
 * have no backing field, so the change hooks and Notify helpers raise their notifications by hand.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VCRedistFix.Models;
using VCRedistFix.Services;

namespace VCRedistFix.ViewModels
{
    public partial class FeaturePlaceholderViewModel : ObservableObject
    {
        /// <summary>
        /// Progress divides by this plus one, because the error-code stage runs after the five
        /// shared scans, giving six steps in all.
        /// </summary>
        private const int PublicScanStageCount = 5;
        /// <summary>
        /// Pause after each stage finishes, before the next stage starts or the scan completes.
        /// </summary>
        private const int StageTransitionDelayMs = 140;

        private const string OverviewScanName = "概要";
        private const string ApplicationCrashScanName = "应用程序崩溃扫描";
        private const string SystemErrorScanName = "系统错误扫描";
        private const string RegistryScanName = "注册表错误扫描";
        private const string JunkScanName = "垃圾文件扫描";
        private const string NetworkScanName = "网络异常";

        /// <summary>
        /// Source of every scan's details; each Get...DetailsAsync call is awaited once per scan
        /// run.
        /// </summary>
        private readonly ISystemInsightsService _systemInsightsService;
        private readonly RuntimeRepairViewModel _runtimeRepairViewModel;
        /// <summary>
        /// Per-item issue counts keyed by scan display name; the total of all values becomes
        /// MissingCount.
        /// </summary>
        private readonly Dictionary<string, int> _scanItemCounts = new(StringComparer.Ordinal);
        /// <summary>
        /// Copied issue lists per scan item; the result panel filters or merges these according to
        /// the current selection.
        /// </summary>
        private readonly Dictionary<string, List<SystemIssue>> _scanIssueBuckets = new(StringComparer.Ordinal);
        /// <summary>
        /// Latest details object per scan item, kept only so GetScanStatusText can report partial
        /// or unavailable scans.
        /// </summary>
        private readonly Dictionary<string, SystemInsightDetails> _scanDetails = new(StringComparer.Ordinal);
        /// <summary>
        /// Error-code issues already sorted by severity weight and title, then copied into the
        /// buckets under CurrentScanItemName.
        /// </summary>
        private readonly List<SystemIssue> _moduleIssues = new();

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

        [ObservableProperty]
        private int _currentScanStageIndex;

        [ObservableProperty]
        private JunkFileScanSummary _junkFileSummary;

        [ObservableProperty]
        private string _statusMessage = "请先扫描当前项目，再决定是否修复。";

        [ObservableProperty]
        private string _currentScanTarget = string.Empty;

        [ObservableProperty]
        private string _currentRepairTarget = string.Empty;

        [ObservableProperty]
        private string _lastScanTime = "尚未扫描";

        [ObservableProperty]
        private string _selectedScanItemName = string.Empty;

        public ObservableCollection<SystemIssue> ResultIssues { get; } = new();

        public ObservableCollection<RepairScanItem> RepairScanItems { get; } = new();

        public FeaturePlaceholderViewModel(string title, string description, string glyph, ISystemInsightsService systemInsightsService, RuntimeRepairViewModel runtimeRepairViewModel)
        {
            Title = title;
            Description = description;
            Glyph = glyph;
            _systemInsightsService = systemInsightsService;
            _runtimeRepairViewModel = runtimeRepairViewModel;
            // Starts with the error-code item selected, so the sidebar and result panel open on
            // this page's own scan.
            SelectedScanItemName = CurrentScanItemName;
            RefreshRepairScanItems();
        }

        public string Title { get; }

        public string Description { get; }

        public string Glyph { get; }

        public string ModuleTitle => "错误代码修复";

        public string ModuleDescription => "读取真实 Windows 事件日志证据并给出排查方向；当前页面不执行自动修复。";

        public string ModuleChip => "只读证据";

        public string ModuleGlyph => Glyph;

        public string ModuleCtaText => "扫描错误代码证据";

        /// <summary>
        /// The label is different only when the selection is this page's error-code item; all other
        /// items come from the shared scans.
        /// </summary>
        public string ResultIssueLabel => ResolvedSelectedScanItemName == CurrentScanItemName ? "已记录" : "公共扫描";

        public IReadOnlyList<string> ModuleSymptoms => ModuleSymptomItems;

        public IReadOnlyList<LandingInfoItem> ModuleScopeItems => ModuleScopeInfoItems;

        public string ResultPanelTitle => $"{ResolvedSelectedScanItemName}结果";

        public int ResultIssueCount => GetScanItemCount(ResolvedSelectedScanItemName);

        public string ResultEmptyTitle => $"本次{ResolvedSelectedScanItemName}未发现需要处理的问题";

        public string ResultEmptyDescription => "未匹配到本机 Application/System 事件日志中的错误代码证据。";


        public string ScanActionText => $"扫描中 ({ScanProgress}%)";


        public bool ShowLanding => !IsScanning && !IsRepairing && !HasScanResults;

        public bool ShowScanWorkspace => IsScanning || IsRepairing || HasScanResults;


        public bool ShowRepairActions => !IsScanning && !IsRepairing;

        /// <summary>
        /// Junk summary rows count as content even when the junk count is zero, so the list is
        /// shown instead of the empty state.
        /// </summary>
        public bool HasResultIssues => ResultIssueCount > 0 || HasJunkSummaryRows;

        public bool ShowResultEmptyState => !IsScanning && !HasResultIssues;

        public bool CanUseRepairAction => !IsScanning && !IsRepairing && HasScanResults;

        public bool ShowJunkFileSummary => ResolvedSelectedScanItemName == JunkScanName && JunkFileSummary != null;

        /// <summary>
        /// True only while the junk item is selected and its bucket holds at least one summary row
        /// that has a junk category.
        /// </summary>
        private bool HasJunkSummaryRows => ResolvedSelectedScanItemName == JunkScanName
            && _scanIssueBuckets.TryGetValue(JunkScanName, out var currentIssues)
            && currentIssues.Any(issue => issue.IsSummary && issue.JunkFileCategory.HasValue);

        private string CurrentScanItemName => "错误代码扫描";

        /// <summary>
        /// An empty or whitespace selection falls back to the error-code item, so every lookup
        /// below has a usable key.
        /// </summary>
        private string ResolvedSelectedScanItemName => string.IsNullOrWhiteSpace(SelectedScanItemName) ? CurrentScanItemName : SelectedScanItemName;

        [RelayCommand]
        public async Task StartScanAsync()
        {
            // Ignores a second start while a scan is running; the guard relies on being called
            // from the same thread as the first call.
            if (IsScanning)
            {
                return;
            }

            try
            {
                IsScanning = true;
                // The reset clears HasScanResults, and it is set back to true at once so the
                // workspace stays up. If a stage throws, the exception leaves this method,
                // IsScanning is cleared in finally, and the buckets filled so far stay on screen.
                ResetScanWorkspace();
                HasScanResults = true;
                LastScanTime = "扫描中";
                StatusMessage = $"正在按队列执行{CurrentScanItemName}...";

                await RunFeatureScanStageAsync(1, ApplicationCrashScanName, "正在扫描应用程序崩溃...", async () =>
                {
                    var details = await _systemInsightsService.GetApplicationCrashDetailsAsync();
                    SetScanDetails(ApplicationCrashScanName, details);
                });
                await RunFeatureScanStageAsync(2, SystemErrorScanName, "正在扫描系统错误...", async () =>
                {
                    var details = await _systemInsightsService.GetSystemErrorDetailsAsync();
                    SetScanDetails(SystemErrorScanName, details);
                });
                await RunFeatureScanStageAsync(3, RegistryScanName, "正在扫描注册表错误...", async () =>
                {
                    var details = await _systemInsightsService.GetRegistryIssueDetailsAsync();
                    SetScanDetails(RegistryScanName, details);
                });
                await RunFeatureScanStageAsync(4, JunkScanName, "正在扫描垃圾文件...", async () =>
                {
                    // Progress<T> posts reports through the context it captured, so a report can
                    // arrive after the await returns. This flag stops such a late partial report
                    // from overwriting the final details.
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
                await RunFeatureScanStageAsync(5, NetworkScanName, "正在扫描网络异常...", async () =>
                {
                    var details = await _systemInsightsService.GetNetworkIssueDetailsAsync();
                    SetScanDetails(NetworkScanName, details);
                });
                // Stage 6 is the page's own scan; its result goes through ApplyModuleIssues, which
                // sorts the issues, rather than SetScanDetails.
                await RunFeatureScanStageAsync(6, CurrentScanItemName, $"正在执行{CurrentScanItemName}...", async () =>
                {
                    CurrentScanTarget = "读取 Application/System 事件日志证据";
                    var details = await _systemInsightsService.GetErrorCodeDetailsAsync();
                    ApplyModuleIssues(details);
                });

                // Stage 6 has already set this selection, so the change hook may not fire again.
                // The status notice is assigned directly because IsScanning is still true here,
                // and UpdateStatusMessageForSelection skips while scanning.
                CurrentScanStageIndex = 6;
                SelectedScanItemName = CurrentScanItemName;
                ScanProgress = 100;
                HasScanResults = true;
                LastScanTime = $"最近一次扫描: {DateTime.Now:yyyy-MM-dd HH:mm}";
                CurrentScanTarget = "扫描完成";
                StatusMessage = GetSelectedScanNotice();
            }
            finally
            {
                IsScanning = false;
            }
        }

        [RelayCommand]
        public async Task RepairAsync()
        {
            // Repair is allowed only after a finished scan, with no scan or repair running.
            if (!CanUseRepairAction)
            {
                return;
            }

            try
            {
                IsRepairing = true;
                RepairProgress = 0;
                RepairedCount = 0;

                CurrentRepairTarget = "正在检测可修复运行库和系统组件...";
                StatusMessage = "正在当前页面检测可修复的依赖...";
                // Subscribe before scanning so the runtime view model's progress and status show
                // on this page as they change. The finally block unsubscribes on every exit path,
                // including the early return and failures.
                _runtimeRepairViewModel.PropertyChanged += RuntimeRepairViewModelOnPropertyChanged;
                _runtimeRepairViewModel.SetScope(RuntimeRepairScope.All);
                await _runtimeRepairViewModel.ScanRuntimeDependenciesAsync();
                SyncRuntimeRepairState();
                // With nothing repairable the method stops at 100 percent and never calls the
                // runtime repair step.
                if (!_runtimeRepairViewModel.HasRepairableIssues)
                {
                    RepairProgress = 100;
                    CurrentRepairTarget = string.Empty;
                    StatusMessage = "真实检测未发现可自动修复的 VC++、.NET 或 DirectX 问题，未执行修复。";
                    return;
                }

                StatusMessage = "正在当前页面下载安装或修复必要的依赖...";
                await _runtimeRepairViewModel.RepairAsync();
                SyncRuntimeRepairState();
                // Final values are copied again after the repair in case its last change was not
                // mirrored by the handler.
                RepairedCount = _runtimeRepairViewModel.RepairedCount;
                RepairProgress = _runtimeRepairViewModel.RepairProgress;
                StatusMessage = _runtimeRepairViewModel.StatusMessage;
            }
            catch (Exception ex)
            {
                // Only the message is kept; counts and progress stay at whatever was last
                // synchronized.
                StatusMessage = "真实依赖检测或修复失败：" + ex.Message;
            }
            finally
            {
                _runtimeRepairViewModel.PropertyChanged -= RuntimeRepairViewModelOnPropertyChanged;
                IsRepairing = false;
                CurrentRepairTarget = string.Empty;
                NotifyWorkspaceState();
            }
        }

        private void RuntimeRepairViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            SyncRuntimeRepairState();
        }

        private void SyncRuntimeRepairState()
        {
            var repairVm = _runtimeRepairViewModel;
            // While the runtime view model is still scanning, its scan progress and target drive
            // this page's repair bar; afterwards its repair values do.
            RepairProgress = repairVm.IsScanning ? repairVm.ScanProgress : repairVm.RepairProgress;
            CurrentRepairTarget = repairVm.IsScanning ? repairVm.CurrentScanTarget : repairVm.CurrentRepairTarget;
            StatusMessage = repairVm.StatusMessage;
            RepairedCount = repairVm.RepairedCount;
        }

        [RelayCommand]
        private void SelectRepairScanItem(RepairScanItem item)
        {
            // Null items and the overview entry are ignored, so a click there leaves the current
            // selection as it is.
            if (item is null || item.IsOverview)
            {
                return;
            }

            SelectedScanItemName = item.Key;
        }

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
        /// Rebuilds the sidebar list from scratch, so counts, the selection and stage state are
        /// read fresh on every call. The overview entry shows the summed MissingCount, and the six
        /// scan entries follow in stage order.
        /// </summary>
        private void RefreshRepairScanItems()
        {
            RepairScanItems.Clear();
            RepairScanItems.Add(new RepairScanItem("\uE946", OverviewScanName, OverviewScanName, MissingCount, false, true, false));
            AddRepairScanItem(1, "\uE7BA", ApplicationCrashScanName);
            AddRepairScanItem(2, "\uE7BA", SystemErrorScanName);
            AddRepairScanItem(3, "\uED0C", RegistryScanName);
            AddRepairScanItem(4, "\uE74D", JunkScanName);
            AddRepairScanItem(5, "\uE774", NetworkScanName);
            AddRepairScanItem(6, Glyph, CurrentScanItemName);
        }

        private async Task RunFeatureScanStageAsync(int stageIndex, string scanName, string phase, Func<Task> stageAction)
        {
            CurrentScanStageIndex = stageIndex;
            SelectedScanItemName = scanName;
            CurrentScanTarget = phase;
            StatusMessage = phase;
            // Example for stage 4: progress shows round(3/6*100)=50 before the work and
            // round(4/6*100)=67 after it; stage 6 ends at 100.
            ScanProgress = (int)Math.Round((stageIndex - 1) / (double)(PublicScanStageCount + 1) * 100);
            await stageAction();
            ScanProgress = (int)Math.Round(stageIndex / (double)(PublicScanStageCount + 1) * 100);
            await Task.Delay(StageTransitionDelayMs);
        }

        private void SetScanDetails(string scanName, SystemInsightDetails details)
        {
            _scanItemCounts[scanName] = details.Count;
            // ToList stores a separate list, so later changes to the details' own collection do
            // not alter the bucket.
            _scanIssueBuckets[scanName] = details.Issues.ToList();
            _scanDetails[scanName] = details;
            // Only the junk scan carries a summary object; other scans leave the current
            // JunkFileSummary unchanged.
            if (scanName == JunkScanName)
            {
                JunkFileSummary = details.JunkFileSummary;
            }
            RefreshScanTotals();
        }

        private void ApplyModuleIssues(SystemInsightDetails details)
        {
            _moduleIssues.Clear();
            // Higher severity weight first, then by title, so Critical issues lead and equal
            // weights are ordered by title.
            foreach (var issue in details.Issues.OrderByDescending(item => GetSeverityWeight(item.Severity)).ThenBy(item => item.Title))
            {
                _moduleIssues.Add(issue);
            }

            // The bucket must be updated before RefreshScanTotals so the new error-code count is
            // included in the sum.
            _scanDetails[CurrentScanItemName] = details;
            UpdateCurrentTargetBucket();
            RefreshScanTotals();
        }

        private void ResetScanWorkspace()
        {
            _scanItemCounts.Clear();
            _scanIssueBuckets.Clear();
            _scanDetails.Clear();
            _moduleIssues.Clear();
            ResultIssues.Clear();
            JunkFileSummary = null;
            MissingCount = 0;
            RepairedCount = 0;
            HasIssues = false;
            HasScanResults = false;
            ScanProgress = 0;
            RepairProgress = 0;
            CurrentScanStageIndex = 0;
            // Setting the selection raises its change hook, which already refilters the now-empty
            // result list before the explicit refreshes below.
            SelectedScanItemName = CurrentScanItemName;
            CurrentScanTarget = string.Empty;
            CurrentRepairTarget = string.Empty;
            LastScanTime = "尚未扫描";
            StatusMessage = "请先扫描当前项目，再决定是否修复。";
            RefreshRepairScanItems();
            NotifyResultPanelState();
        }

        private void UpdateCurrentTargetBucket()
        {
            _scanItemCounts[CurrentScanItemName] = _moduleIssues.Count;
            _scanIssueBuckets[CurrentScanItemName] = _moduleIssues.ToList();
        }

        private void RefreshScanTotals()
        {
            // Explicit refreshes follow because the generated setter raises no change when the sum
            // stays the same, although bucket contents may have changed.
            MissingCount = _scanItemCounts.Values.Sum();
            HasIssues = MissingCount > 0;
            RefreshRepairScanItems();
            UpdateResultPanelIssues();
            NotifyResultPanelState();
        }

        private void UpdateResultPanelIssues()
        {
            ResultIssues.Clear();
            // The overview merges every bucket. Any other name uses its own bucket, and a name
            // without a bucket gives an empty list.
            var sourceIssues = ResolvedSelectedScanItemName == OverviewScanName
                ? _scanIssueBuckets.Values.SelectMany(items => items)
                : _scanIssueBuckets.TryGetValue(ResolvedSelectedScanItemName, out var selectedIssues)
                    ? selectedIssues
                    : Enumerable.Empty<SystemIssue>();

            // Junk summary rows with a category come first, ordered by category value; all other
            // rows tie at int.MaxValue and are sorted by severity weight descending, then title.
            // Example: summary rows of categories 0 and 2 come first, then a Critical issue
            // (weight 4), then an Error (3).
            foreach (var issue in sourceIssues
                         .OrderByDescending(item => item.IsSummary && item.JunkFileCategory.HasValue)
                         .ThenBy(item => item.IsSummary && item.JunkFileCategory.HasValue ? (int)item.JunkFileCategory.Value : int.MaxValue)
                         .ThenByDescending(item => GetSeverityWeight(item.Severity))
                         .ThenBy(item => item.Title))
            {
                ResultIssues.Add(issue);
            }
        }

        private void AddRepairScanItem(int stageIndex, string glyph, string name)
        {
            RepairScanItems.Add(new RepairScanItem(
                glyph,
                name,
                name,
                GetScanItemCount(name),
                ResolvedSelectedScanItemName == name,
                false,
                IsScanning && stageIndex > CurrentScanStageIndex));
        }

        private int GetScanItemCount(string name)
        {
            // The overview count is the grand total; an item not yet scanned reports 0.
            return name == OverviewScanName
                ? MissingCount
                : _scanItemCounts.TryGetValue(name, out var count) ? count : 0;
        }

        partial void OnIsScanningChanged(bool value)
        {
            NotifyWorkspaceState();
            // The pending state of each sidebar item depends on IsScanning, so the list is rebuilt
            // when scanning starts or stops.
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

        partial void OnMissingCountChanged(int value)
        {
            // The result title, count and empty state all read counts, and the overview item shows
            // the total.
            NotifyResultPanelState();
            NotifyWorkspaceState();
            RefreshRepairScanItems();
        }

        partial void OnHasIssuesChanged(bool value)
        {
            NotifyWorkspaceState();
        }

        /// <summary>
        /// A new selection changes every part of the result panel: filtered issues, count, labels,
        /// junk summary visibility, highlight and, outside a scan, the status notice.
        /// </summary>
        partial void OnSelectedScanItemNameChanged(string value)
        {
            UpdateResultPanelIssues();
            NotifyResultPanelState();
            OnPropertyChanged(nameof(ShowJunkFileSummary));
            OnPropertyChanged(nameof(ResultIssueLabel));
            RefreshRepairScanItems();
            UpdateStatusMessageForSelection();
        }

        partial void OnCurrentScanStageIndexChanged(int value)
        {
            RefreshRepairScanItems();
        }

        partial void OnJunkFileSummaryChanged(JunkFileScanSummary value)
        {
            OnPropertyChanged(nameof(ShowJunkFileSummary));
        }

        private void UpdateStatusMessageForSelection()
        {
            // During a scan the status keeps showing the current stage phase; the notice only
            // replaces it once results are final.
            if (!IsScanning && HasScanResults)
            {
                StatusMessage = GetSelectedScanNotice();
            }
        }

        private string GetSelectedScanNotice()
        {
            var selectedName = ResolvedSelectedScanItemName;
            var scanStatus = GetScanStatusText(selectedName);
            // Constant patterns work for the const names, but CurrentScanItemName is a property,
            // so it needs a when guard.
            var warning = selectedName switch
            {
                ApplicationCrashScanName => "应用程序崩溃扫描结果来自公共环境扫描，当前页不执行修复。若事件证据明确指向 DLL、运行库或 DirectX，请分别进入 DLL 修复、运行库修复或 DirectX 修复页；无法明确归因时当前没有自动修复。",
                SystemErrorScanName => "系统错误扫描结果来自公共环境扫描，当前页不执行修复。若证据明确指向 DLL、运行库或 DirectX，请进入对应专项页；其他系统事件当前没有自动修复。",
                RegistryScanName => "注册表错误结果来自公共环境扫描，当前页不执行修复。项目当前没有注册表自动修复页面，请根据证据谨慎人工处理。",
                JunkScanName => "垃圾文件结果来自公共环境扫描，当前页不执行修复。仅可在全面扫描完成后的“立即修复”流程中执行已扫描文件的清理。",
                NetworkScanName => "网络异常结果来自公共环境扫描，当前页不执行修复。项目当前没有网络自动修复页面，请根据检测原因检查网络、代理、防火墙或 DNS 配置。",
                _ when selectedName == CurrentScanItemName => "错误代码页仅记录真实 Application/System 事件日志证据和排查建议，当前没有自动修复机制，不会修改系统或标记问题为已修复。",
                _ => "当前结果仅用于展示扫描证据，当前页不执行修复。"
            };
            // A partial or unavailable scan puts its status text before the page warning,
            // separated by a space.
            return string.IsNullOrWhiteSpace(scanStatus) ? warning : scanStatus + " " + warning;
        }

        private string GetScanStatusText(string scanName)
        {
            // Items without stored details, such as the overview, give no status prefix.
            if (!_scanDetails.TryGetValue(scanName, out var details))
            {
                return string.Empty;
            }

            // Only partial and unavailable scans produce text; every other status gives an empty
            // string.
            return details.ScanStatus switch
            {
                SystemInsightScanStatus.PartiallyCompleted => "本项仅完成可读取部分，已保留真实结果：" + details.ScanStatusMessage,
                SystemInsightScanStatus.Unavailable => "本项检测不可用，未计入问题数量：" + details.ScanStatusMessage,
                _ => string.Empty
            };
        }

        private static int GetSeverityWeight(IssueSeverity severity)
        {
            // Weights used for sorting: Critical 4, Error 3, Warning 2, and any other severity 1.
            return severity switch
            {
                IssueSeverity.Critical => 4,
                IssueSeverity.Error => 3,
                IssueSeverity.Warning => 2,
                _ => 1
            };
        }

        /// <summary>
        /// Static example error codes shown on the landing page through ModuleSymptoms.
        /// </summary>
        private static readonly IReadOnlyList<string> ModuleSymptomItems = new[]
        {
            "0xc000007b 应用程序无法正常启动",
            "0xc0000142 程序初始化失败",
            "0xc0000135 缺少 .NET Framework",
            "0xc0000005 访问冲突导致崩溃",
            "0x80070002 系统找不到指定文件",
            "0x80004005 未指定错误或权限异常"
        };

        /// <summary>
        /// Static numbered scope entries shown on the landing page through ModuleScopeItems.
        /// </summary>
        private static readonly IReadOnlyList<LandingInfoItem> ModuleScopeInfoItems = new[]
        {
            new LandingInfoItem("1", "代码识别", "识别常见 Windows 与应用报错"),
            new LandingInfoItem("2", "原因归因", "关联 DLL、运行库、.NET 和系统项"),
            new LandingInfoItem("3", "处理路径", "仅在证据明确时前往已有 DLL、运行库或 DirectX 专项页"),
            new LandingInfoItem("4", "结果说明", "当前页仅记录证据，不会修改系统或标记为已修复")
        };
    }
}
