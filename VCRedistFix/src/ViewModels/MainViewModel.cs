/*
 * Coordinates the main window's content area: it holds one view model per page and switches the
 * shown page by setting CurrentView and CurrentViewName, while nine selection flags drive
 * navigation highlighting and several derived strings follow the page name. Navigation enters
 * through NavigateTo, ToggleSettings and the two support-page methods, each guarded by the shared
 * _isNavigating flag, and NavigateTo and ToggleSettings also refuse while a page reports scanning
 * or repairing. A full scan runs as a chain: the progress page's scan first, then the dashboard's
 * own scan, whose result is kept in LastScanResult. The dashboard's repair request opens the
 * repairing page, and its completion event returns to the dashboard, reloads results and may offer
 * a system restart. Support chat and ticket view models are initialized in the background at
 * construction, and the unread-state object is told the active page on every page-name change.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using VCRedistFix.Models;
using VCRedistFix.Services;
using VCRedistFix.Views;

namespace VCRedistFix.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Reentrancy guard set while a page switch or repair hand-off is running; every navigation
        /// entry point returns early while it is true, and each clears it in a finally block.
        /// </summary>
        private bool _isNavigating;

        public DashboardViewModel DashboardViewModel { get; }
        public SettingsViewModel SettingsViewModel { get; }
        public ScanningViewModel ScanningViewModel { get; }
        public DllRepairViewModel DllRepairViewModel { get; }
        public RuntimeRepairViewModel RuntimeRepairViewModel { get; }
        public RepairingViewModel RepairingViewModel { get; }
        /// <summary>
        /// Unlike the other pages, this one is built inside the constructor rather than passed in,
        /// and it shares RuntimeRepairViewModel with the runtime pages.
        /// </summary>
        public FeaturePlaceholderViewModel ErrorCodeRepairViewModel { get; }
        public GameScanViewModel GameRepairViewModel { get; }
        public SupportChatViewModel SupportChatViewModel { get; }
        public SupportTicketsViewModel SupportTicketsViewModel { get; }
        /// <summary>
        /// Receives the active page name from the constructor and from OnCurrentViewNameChanged, so
        /// it is told about every page change made through CurrentViewName.
        /// </summary>
        private readonly SupportUnreadState _supportUnreadState;
        public SupportUnreadState SupportUnreadState => _supportUnreadState;

        /// <summary>
        /// Dashboard, Repairing and Scanning share one title because the scan and repair pages are
        /// steps of the dashboard flow; any unknown name falls back to a fixed application title.
        /// </summary>
        public string CurrentSectionTitle => CurrentViewName switch
        {
            "Dashboard" or "Repairing" or "Scanning" => "全面扫描",
            "DllRepair" => "DLL 修复",
            "RuntimeRepair" => "运行库修复",
            "DirectXRepair" => "DirectX 修复",
            "VcRepair" => "C++ 修复",
            "DotNetRepair" => ".NET 修复",
            "ErrorCodeRepair" => "错误代码修复",
            "GameRepair" => "游戏扫描",
            "Settings" => "设置",
            "SupportChat" => "在线客服",
            "SupportTickets" => "问题工单",
            _ => "DLLDoctor"
        };

        /// <summary>
        /// Unlike the title, Repairing gets its own subtitle here, telling the user to keep the
        /// window open while the repair runs.
        /// </summary>
        public string CurrentSectionSubtitle => CurrentViewName switch
        {
            "Dashboard" or "Scanning" => "扫描应用崩溃、系统错误、注册表、垃圾文件、DLL、运行库、DirectX、.NET 和错误代码。",
            "Repairing" => "正在执行一键修复，请保持窗口打开并等待结果完成。",
            "DllRepair" => "只处理 DLL、系统文件和 DirectX 关联文件问题，进入后请重新扫描当前项目。",
            "RuntimeRepair" => "统一检查 VC++、.NET Framework 与 DirectX 运行环境，进入后请重新扫描当前项目。",
            "DirectXRepair" => "专门检查图形运行环境和 DirectX 组件，进入后请重新扫描当前项目。",
            "VcRepair" => "专门检查 Visual C++ 运行库，进入后请重新扫描当前项目。",
            "DotNetRepair" => "专门检查 .NET Framework 3.5 / 4.8，进入后请重新扫描当前项目。",
            "ErrorCodeRepair" => "读取真实事件日志证据并给出排查方向；当前页不执行自动修复，请按证据进入已有专项页。",
            "GameRepair" => "选择真实游戏 EXE，读取其 PE 导入依赖并在可验证范围内给出诊断结果。",
            "Settings" => "管理启动方式、日志记录和资源目录。",
            "SupportChat" => "发送截图并与客服沟通当前修复问题。",
            "SupportTickets" => "提交问题工单并查看历史处理记录。",
            _ => "Windows 修复中心"
        };

        /// <summary>
        /// Picks one of two icon glyphs depending on whether Settings is the current page, matching
        /// the toggle behaviour of ToggleSettings.
        /// </summary>
        public string SettingsButtonGlyph => CurrentViewName == "Settings" ? "\uE72B" : "\uE713";

        public string SettingsButtonTooltip => CurrentViewName == "Settings" ? "返回工作区" : "打开设置";

        public bool IsSettingsActive => CurrentViewName == "Settings";

        /// <summary>
        /// The view model shown in the content area; the code sets it together with
        /// CurrentViewName, which decides the titles and selection flags.
        /// </summary>
        [ObservableProperty]
        private ObservableObject? _currentView;

        [ObservableProperty]
        private string _statusMessage = "就绪";

        [ObservableProperty]
        private string _currentViewName = "Dashboard";

        [ObservableProperty]
        private bool _isBusy;

        [ObservableProperty]
        private bool _isNavigationEnabled = true;

        [ObservableProperty]
        private bool _isDashboardSelected;

        [ObservableProperty]
        private bool _isDllRepairSelected;

        [ObservableProperty]
        private bool _isRuntimeRepairSelected;

        [ObservableProperty]
        private bool _isDirectXRepairSelected;

        [ObservableProperty]
        private bool _isVcRepairSelected;

        [ObservableProperty]
        private bool _isDotNetRepairSelected;

        [ObservableProperty]
        private bool _isErrorCodeRepairSelected;

        [ObservableProperty]
        private bool _isGameRepairSelected;

        [ObservableProperty]
        private bool _isSettingsSelected;

        /// <summary>
        /// True while the scan progress page is shown; NavigateTo and ToggleSettings refuse to
        /// switch pages while it is set.
        /// </summary>
        [ObservableProperty]
        private bool _isScanningViewActive;

        [ObservableProperty]
        private bool _needsRestart;

        /// <summary>
        /// Replaced only by a non-null result from a dashboard scan or from reloading the dashboard
        /// after a verified repair, so a null result keeps the previous value.
        /// </summary>
        [ObservableProperty]
        private ScanResult? _lastScanResult;

        /// <summary>
        /// Page to return to when Settings is closed; Settings, Scanning and Repairing are never
        /// stored here, so the return trip lands on a real workspace page.
        /// </summary>
        private string _lastWorkspaceViewName = "Dashboard";

        public MainViewModel(
            DashboardViewModel dashboardViewModel,
            SettingsViewModel settingsViewModel,
            ScanningViewModel scanningViewModel,
            DllRepairViewModel dllRepairViewModel,
            RuntimeRepairViewModel runtimeRepairViewModel,
            RepairingViewModel repairingViewModel,
            SupportChatViewModel supportChatViewModel,
            SupportTicketsViewModel supportTicketsViewModel,
            SupportUnreadState supportUnreadState,
            ISystemInsightsService systemInsightsService,
            GameScanViewModel gameScanViewModel)
        {
            _supportUnreadState = supportUnreadState;
            DashboardViewModel = dashboardViewModel;
            SettingsViewModel = settingsViewModel;
            ScanningViewModel = scanningViewModel;
            DllRepairViewModel = dllRepairViewModel;
            RuntimeRepairViewModel = runtimeRepairViewModel;
            RepairingViewModel = repairingViewModel;
            SupportChatViewModel = supportChatViewModel;
            SupportTicketsViewModel = supportTicketsViewModel;
            // The placeholder gets the system insights service and the runtime repair view model,
            // letting the error-code page work with the same runtime repair state the runtime
            // pages use.
            ErrorCodeRepairViewModel = new FeaturePlaceholderViewModel(
                "错误代码修复",
                "匹配 Windows 和应用常见错误代码，定位 DLL、运行库、系统文件或权限相关原因。",
                "\uEA39",
                systemInsightsService,
                RuntimeRepairViewModel);
            GameRepairViewModel = gameScanViewModel;

            // Sets the start page directly and pushes the name to the unread state and the
            // selection flags, so the first render shows the dashboard as selected.
            CurrentView = DashboardViewModel;
            CurrentViewName = "Dashboard";
            _supportUnreadState.SetActiveView(CurrentViewName);
            UpdateNavigationSelection(CurrentViewName);

            // These subscriptions connect the child pages to this coordinator: rescan and repair
            // requests come from the dashboard, completion from the repairing page, and the two
            // support pages can switch to each other.
            DashboardViewModel.RescanRequested += OnRescanRequested;
            DashboardViewModel.RepairingViewRequested += OnRepairingViewRequested;
            RepairingViewModel.RepairCompleted += OnRepairCompleted;
            SupportChatViewModel.TicketCenterRequested += ShowSupportTickets;
            SupportTicketsViewModel.ReturnChatRequested += ShowSupportChat;
            // Fire-and-forget warmup; the method catches and logs its own failures, so discarding
            // the task leaves no exception unobserved.
            _ = StartSupportCenterMonitorsAsync();
            
            Log.Information("MainViewModel initialized");
        }

        /// <summary>
        /// Generated hook that runs after CurrentViewName changes; the title, subtitle, settings
        /// glyph, tooltip and active flag are computed from the name and raise no notification of
        /// their own, so each is raised here.
        /// </summary>
        partial void OnCurrentViewNameChanged(string value)
        {
            _supportUnreadState.SetActiveView(value);
            OnPropertyChanged(nameof(CurrentSectionTitle));
            OnPropertyChanged(nameof(CurrentSectionSubtitle));
            OnPropertyChanged(nameof(SettingsButtonGlyph));
            OnPropertyChanged(nameof(SettingsButtonTooltip));
            OnPropertyChanged(nameof(IsSettingsActive));
        }

        [RelayCommand]
        private void NavigateTo(string viewName)
        {
            // A blank or null page name is ignored without changing anything.
            if (string.IsNullOrWhiteSpace(viewName)) return;
            // Any running scan or repair on the dashboard, DLL, runtime, error-code or game page
            // blocks the switch, so a long task is not left running on a page the user has left.
            if (_isNavigating || !IsNavigationEnabled || IsScanningViewActive || DashboardViewModel.IsScanning ||
                DllRepairViewModel.IsScanning || DllRepairViewModel.IsRepairing ||
                RuntimeRepairViewModel.IsScanning || RuntimeRepairViewModel.IsRepairing ||
                ErrorCodeRepairViewModel.IsScanning || ErrorCodeRepairViewModel.IsRepairing ||
                GameRepairViewModel.IsScanning)
            {
                // The clicked navigation control may already show itself as selected; re-raising
                // every flag for the current page lets bound controls return to the actual
                // selection.
                RefreshNavigationSelection();
                return;
            }

            try
            {
                _isNavigating = true;
                NavigateToWorkspace(viewName);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Navigation error to {ViewName}", viewName);
                // Navigation is re-enabled after a failed switch so the menu is not left locked.
                IsNavigationEnabled = true;
            }
            finally
            {
                _isNavigating = false;
            }
        }

        [RelayCommand]
        private void ToggleSettings()
        {
            // Settings can be toggled only when navigation is enabled and no page is scanning or
            // repairing, the same busy rule NavigateTo uses.
            if (_isNavigating) return;
            // Same busy rule as NavigateTo, but a refused toggle leaves the selection flags as
            // they are.
            if (!IsNavigationEnabled || IsScanningViewActive || DashboardViewModel.IsScanning || DllRepairViewModel.IsScanning ||
                DllRepairViewModel.IsRepairing || RuntimeRepairViewModel.IsScanning || RuntimeRepairViewModel.IsRepairing ||
                ErrorCodeRepairViewModel.IsScanning || ErrorCodeRepairViewModel.IsRepairing ||
                GameRepairViewModel.IsScanning)
            {
                return;
            }

            try
            {
                _isNavigating = true;
                // Example: from VcRepair, the first toggle stores VcRepair and shows Settings; the
                // second toggle calls NavigateToWorkspace("VcRepair"), which also resets the
                // runtime scope to VCRedist.
                if (CurrentViewName == "Settings")
                {
                    NavigateToWorkspace(_lastWorkspaceViewName);
                    return;
                }

                // Scanning and Repairing are transient steps, so they are not remembered as the
                // page to return to.
                if (CurrentViewName != "Scanning" && CurrentViewName != "Repairing")
                {
                    _lastWorkspaceViewName = CurrentViewName;
                }

                CurrentView = SettingsViewModel;
                CurrentViewName = "Settings";
                UpdateNavigationSelection(CurrentViewName);
            }
            finally
            {
                _isNavigating = false;
            }
        }

        [RelayCommand]
        private async Task RunScanAsync()
        {
            // A full scan may start only while the dashboard is really the shown page; both the
            // name and the instance are checked.
            if (CurrentViewName != "Dashboard" || !ReferenceEquals(CurrentView, DashboardViewModel))
            {
                Log.Warning("Ignored full scan request outside the dashboard workspace: {ViewName}", CurrentViewName);
                return;
            }

            // IsBusy stops a second scan, for example from a rescan event, while one is already
            // running.
            if (IsBusy) return;

            try
            {
                IsBusy = true;
                // Navigation stays disabled through both scan phases and is turned back on only
                // after the dashboard scan finishes.
                IsNavigationEnabled = false;
                IsScanningViewActive = true;
                StatusMessage = "正在执行全面扫描";
                
                // DashboardViewModel 的扫描应该在后台静默执行，而不是在用户看到的 ScanningViewModel 上执行
                CurrentViewName = "Scanning";
                // The progress page is shown first and its scan awaited; only then does control
                // return to the dashboard.
                CurrentView = ScanningViewModel;
                UpdateNavigationSelection(CurrentViewName);

                // 先显示 ScanningViewModel 进度页面
                await ScanningViewModel.StartScanAsync();
                
                // 扫描完成后切换到 Dashboard
                CurrentViewName = "Dashboard";
                // IsScanningViewActive is cleared here, before the dashboard's own scan, so only
                // IsNavigationEnabled and IsBusy block navigation during the second phase.
                CurrentView = DashboardViewModel;
                IsScanningViewActive = false;
                UpdateNavigationSelection(CurrentViewName);
                
                // 执行 Dashboard 自己的扫描并更新结果（静默执行）
                var result = await DashboardViewModel.RunFullScanAsync();
                // A null result keeps the earlier LastScanResult instead of clearing it.
                if (result != null)
                {
                    LastScanResult = result;
                }

                StatusMessage = DashboardViewModel.ScanStatus;
                IsNavigationEnabled = true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in RunScanAsync");
                StatusMessage = $"扫描失败: {ex.Message}";
                // A failure on the scanning page must not leave it shown and locked.
                IsScanningViewActive = false;
                // Whichever phase threw, the dashboard is restored as the shown page and
                // navigation is unlocked.
                CurrentViewName = "Dashboard";
                CurrentView = DashboardViewModel;
                UpdateNavigationSelection(CurrentViewName);
                IsNavigationEnabled = true;
            }
            finally
            {
                // Cleared on both success and failure so a later scan can start.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Async void is the event-handler shape; RunScanAsync catches its own exceptions, so none
        /// escape into the event source.
        /// </summary>
        private async void OnRescanRequested(object? sender, EventArgs e)
        {
            await RunScanAsync();
        }

        public void ShowSupportChat()
        {
            // Unlike NavigateTo, this checks only the reentrancy flag and not the busy flags of
            // the pages.
            if (_isNavigating) return;
            try
            {
                _isNavigating = true;
                CurrentView = SupportChatViewModel;
                CurrentViewName = "SupportChat";
                // Messages are marked read after the chat page becomes current, matching the order
                // in NavigateToWorkspace.
                SupportChatViewModel.MarkCurrentMessagesAsRead();
                UpdateNavigationSelection(CurrentViewName);
                // The chat page becomes the return target for closing Settings.
                _lastWorkspaceViewName = CurrentViewName;
            }
            finally
            {
                _isNavigating = false;
            }
        }

        private async Task StartSupportCenterMonitorsAsync()
        {
            try
            {
                // Both support pages initialize at the same time; if either fails, the first
                // exception is logged as a warning and the other page's outcome is not reported.
                await Task.WhenAll(
                    SupportChatViewModel.InitializeAsync(),
                    SupportTicketsViewModel.InitializeAsync());
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Support center monitors warmup failed");
            }
        }

        public void ShowSupportTickets()
        {
            if (_isNavigating) return;
            try
            {
                _isNavigating = true;
                // 清除之前的搜索状态
                SupportTicketsViewModel.ResetTicketSearch();
                SupportTicketsViewModel.ActivateNewTicket();
                CurrentView = SupportTicketsViewModel;
                CurrentViewName = "SupportTickets";
                SupportTicketsViewModel.MarkCurrentTicketsAsRead();
                UpdateNavigationSelection(CurrentViewName);
                _lastWorkspaceViewName = CurrentViewName;
            }
            finally
            {
                _isNavigating = false;
            }
        }

        private void NavigateToWorkspace(string viewName)
        {
            ObservableObject? targetView;

            // Four page names share RuntimeRepairViewModel and differ only in the scope set before
            // it is shown; the DLL page is reset on every entry, which matches the subtitle's
            // instruction to rescan.
            switch (viewName)
            {
                case "Dashboard":
                    targetView = DashboardViewModel;
                    break;
                case "DllRepair":
                    DllRepairViewModel.ResetState();
                    targetView = DllRepairViewModel;
                    break;
                case "RuntimeRepair":
                    RuntimeRepairViewModel.SetScope(RuntimeRepairScope.All);
                    targetView = RuntimeRepairViewModel;
                    break;
                case "DirectXRepair":
                    RuntimeRepairViewModel.SetScope(RuntimeRepairScope.DirectX);
                    targetView = RuntimeRepairViewModel;
                    break;
                case "VcRepair":
                    RuntimeRepairViewModel.SetScope(RuntimeRepairScope.VCRedist);
                    targetView = RuntimeRepairViewModel;
                    break;
                case "DotNetRepair":
                    RuntimeRepairViewModel.SetScope(RuntimeRepairScope.DotNet);
                    targetView = RuntimeRepairViewModel;
                    break;
                case "ErrorCodeRepair":
                    targetView = ErrorCodeRepairViewModel;
                    break;
                case "GameRepair":
                    targetView = GameRepairViewModel;
                    break;
                case "Settings":
                    targetView = SettingsViewModel;
                    break;
                case "SupportChat":
                    targetView = SupportChatViewModel;
                    break;
                case "SupportTickets":
                    targetView = SupportTicketsViewModel;
                    break;
                // An unknown name, including Scanning or Repairing, becomes Dashboard, so the
                // stored name and the shown page stay consistent.
                default:
                    targetView = DashboardViewModel;
                    viewName = "Dashboard";
                    break;
            }

            CurrentView = targetView;
            CurrentViewName = viewName;
            // A support page is marked read after the view switch, as ShowSupportChat and
            // ShowSupportTickets do.
            if (viewName == "SupportChat")
            {
                SupportChatViewModel.MarkCurrentMessagesAsRead();
            }
            else if (viewName == "SupportTickets")
            {
                SupportTicketsViewModel.MarkCurrentTicketsAsRead();
            }
            UpdateNavigationSelection(viewName);

            // Every page reached here except Settings becomes the return target for
            // ToggleSettings.
            if (viewName != "Settings")
            {
                _lastWorkspaceViewName = viewName;
            }
        }

        private async void OnRepairingViewRequested(object? sender, ScanResult scanResult)
        {
            // Ignored while another switch is in progress, so two repair requests cannot start the
            // repairing page at once.
            if (_isNavigating) return;

            try
            {
                _isNavigating = true;
                IsNavigationEnabled = false;
                CurrentViewName = "Repairing";
                CurrentView = RepairingViewModel;
                IsScanningViewActive = false;
                UpdateNavigationSelection(CurrentViewName);

                // The repairing page receives the scan result before its repair starts.
                RepairingViewModel.Initialize(scanResult);

                // The flag is cleared before the long await so flag-guarded handlers, such as
                // OnRepairCompleted, are not turned away while the repair runs.
                _isNavigating = false;
                await RepairingViewModel.StartRepairAsync();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in OnRepairingViewRequested");
                StatusMessage = $"一键修复启动失败: {ex.Message}";
                IsNavigationEnabled = true;
                _isNavigating = false;
            }
            finally
            {
                // Whether the repair succeeded or threw, navigation is unlocked once
                // StartRepairAsync ends.
                IsNavigationEnabled = true;
                _isNavigating = false;
            }
        }

        private async void OnRepairCompleted(object? sender, EventArgs e)
        {
            if (_isNavigating) return;

            try
            {
                _isNavigating = true;
                // Without a verified result, the app stays on the repairing page, no restart is
                // requested, and only the status text is updated.
                if (!RepairingViewModel.HasVerifiedRepairResult)
                {
                    NeedsRestart = false;
                    StatusMessage = RepairingViewModel.RepairStatus;
                    return;
                }

                // The restart need is read from the repairing page before returning to the
                // dashboard, and ShowRestartDialog and RestartComputer both check it again.
                NeedsRestart = RepairingViewModel.NeedsRestart;
                CurrentView = DashboardViewModel;
                CurrentViewName = "Dashboard";
                IsScanningViewActive = false;
                UpdateNavigationSelection(CurrentViewName);
                IsNavigationEnabled = true;

                // 刷新Dashboard上下文
                await DashboardViewModel.LoadScanResultsAsync();
                if (DashboardViewModel.LastScanResult != null)
                {
                    LastScanResult = DashboardViewModel.LastScanResult;
                }

                StatusMessage = RepairingViewModel.RepairStatus;

                // 如果需要重启，显示提示
                if (NeedsRestart)
                {
                    ShowRestartDialog();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in OnRepairCompleted");
                StatusMessage = $"修复结果刷新失败: {ex.Message}";
                IsNavigationEnabled = true;
            }
            finally
            {
                _isNavigating = false;
            }
        }

        private void UpdateNavigationSelection(string viewName)
        {
            // The dashboard item stays highlighted during its Scanning and Repairing steps; the
            // two support pages select no item.
            IsDashboardSelected = viewName is "Dashboard" or "Scanning" or "Repairing";
            IsDllRepairSelected = viewName == "DllRepair";
            IsRuntimeRepairSelected = viewName == "RuntimeRepair";
            IsDirectXRepairSelected = viewName == "DirectXRepair";
            IsVcRepairSelected = viewName == "VcRepair";
            IsDotNetRepairSelected = viewName == "DotNetRepair";
            IsErrorCodeRepairSelected = viewName == "ErrorCodeRepair";
            IsGameRepairSelected = viewName == "GameRepair";
            IsSettingsSelected = viewName == "Settings";
        }

        private void RefreshNavigationSelection()
        {
            // The generated setters raise change events only when a value changes, so each flag is
            // raised again here to force bound controls to re-read it even when the values are
            // unchanged.
            UpdateNavigationSelection(CurrentViewName);
            OnPropertyChanged(nameof(IsDashboardSelected));
            OnPropertyChanged(nameof(IsDllRepairSelected));
            OnPropertyChanged(nameof(IsRuntimeRepairSelected));
            OnPropertyChanged(nameof(IsDirectXRepairSelected));
            OnPropertyChanged(nameof(IsVcRepairSelected));
            OnPropertyChanged(nameof(IsDotNetRepairSelected));
            OnPropertyChanged(nameof(IsErrorCodeRepairSelected));
            OnPropertyChanged(nameof(IsGameRepairSelected));
            OnPropertyChanged(nameof(IsSettingsSelected));
        }

        private void ShowRestartDialog()
        {
            if (!NeedsRestart) return;

            // The dialog is owned by the main window so it stays in front of it while shown
            // modally.
            var dialog = new RestartDialog
            {
                Owner = System.Windows.Application.Current.MainWindow
            };

            var result = dialog.ShowDialog();
            // ShowDialog returns a nullable bool; null and false both mean the restart is
            // declined.
            if (result.GetValueOrDefault())
            {
                RestartComputer();
            }
        }

        private void RestartComputer()
        {
            if (!NeedsRestart) return;

            try
            {
                // Windows shutdown.exe with /r and /t 10 reboots after a 10-second delay, and /c
                // shows the quoted message to the user.
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "shutdown.exe",
                    Arguments = "/r /t 10 /c \"DLLDoctor 将在 10 秒后重启电脑\"",
                    UseShellExecute = true,
                    CreateNoWindow = true
                };
                System.Diagnostics.Process.Start(startInfo);

                // 关闭应用
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to initiate restart");
                // If the reboot command cannot be started, the user gets an error box and the
                // application keeps running.
                System.Windows.MessageBox.Show($"无法启动重启: {ex.Message}", "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
    }
}
