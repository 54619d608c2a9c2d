/*
 * Tests MainViewModel navigation with the full service graph, built as at startup. The per-user
 * files sit in a temp folder, and a support server runs locally. xUnit calls InitializeAsync
 * before each test to build the graph and DisposeAsync after it to stop the server and delete the
 * folder. The tests cover page selection flags and titles, the settings toggle returning to the
 * last workspace, the support unread state, blocking by a busy page or disabled navigation, and
 * recovery when the scanning page throws.
 */
using Microsoft.AspNetCore.Builder;
using SupportServer;
using VCRedistFix.Services;
using VCRedistFix.ViewModels;
using Xunit;

namespace VCRedistFix.Tests;

public sealed class MainViewModelTests : IAsyncLifetime
{
    private readonly string _folder = Directory.CreateTempSubdirectory("dlldoctor-main-").FullName;
    /// <summary>
    /// Nullable and null-forgiving because these are only assigned in InitializeAsync, not in the
    /// constructor.
    /// </summary>
    private WebApplication? _supportServer;
    private MainViewModel _main = null!;

    public async Task InitializeAsync()
    {
        // StandIns.StartAsync starts the built support server and returns it with its base
        // address, which the support service below uses.
        var (app, baseUri) = await StandIns.StartAsync(SupportServerApp.Build([]));
        _supportServer = app;

        // The same graph App.OnStartup builds, with the per-user files in a temp folder.
        var paymentSettings = new PaymentClientSettings { BaseUrl = "http://127.0.0.1:9/" };
        var vcRedistDetection = new VCRedistDetectionService();
        var dotNetDetection = new DotNetDetectionService(new WindowsDotNetRegistryReader());
        var dotNetRepair = new DotNetRepairService(dotNetDetection);
        var dllScanner = new DllScannerService();
        var ucrtService = new UcrtService();
        var directXService = new DirectXService();
        var systemRepair = new SystemRepairService(dllScanner, ucrtService, new VCRedistInstallationService(), vcRedistDetection);
        var systemInsights = new SystemInsightsService([_folder]);
        var deviceFingerprint = new DeviceFingerprintService();
        var authorizationFlow = new AuthorizationFlowService(
            paymentSettings, deviceFingerprint, new ChannelAttributionService(paymentSettings), Path.Combine(_folder, "license.json"));
        var supportService = new SupportService(baseUri.ToString(), deviceFingerprint);
        var unreadState = new SupportUnreadState();
        var readStateStore = new SupportReadStateStore(Path.Combine(_folder, "support-read-state.json"));

        // The same SupportUnreadState instance goes to both support view models and to
        // MainViewModel, so page changes and unread counts share one state.
        _main = new MainViewModel(
            new DashboardViewModel(vcRedistDetection, dotNetDetection, directXService, dllScanner, ucrtService, systemInsights, authorizationFlow),
            new SettingsViewModel(new SettingsStore(Path.Combine(_folder, "settings.json"))),
            new ScanningViewModel(),
            new DllRepairViewModel(dllScanner, systemRepair, directXService, authorizationFlow, systemInsights),
            new RuntimeRepairViewModel(vcRedistDetection, dotNetDetection, dotNetRepair, directXService, authorizationFlow, systemInsights),
            new RepairingViewModel(directXService, systemRepair, vcRedistDetection, dotNetDetection, dotNetRepair,
                new JunkFileCleanupService(new WindowsJunkFileRecycleBin())),
            new SupportChatViewModel(supportService, unreadState, readStateStore),
            new SupportTicketsViewModel(supportService, unreadState, readStateStore),
            unreadState,
            systemInsights,
            new GameScanViewModel(new GameDependencyScanService([_folder], [_folder])));
    }

    public async Task DisposeAsync()
    {
        await _supportServer!.DisposeAsync();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void Navigation_shows_each_page_and_settings_returns_to_the_last_workspace()
    {
        // A new main view model starts on the dashboard.
        Assert.Same(_main.DashboardViewModel, _main.CurrentView);
        Assert.True(_main.IsDashboardSelected);

        // The four runtime entries share one page and differ only in its scope.
        _main.NavigateToCommand.Execute("VcRepair");
        Assert.Same(_main.RuntimeRepairViewModel, _main.CurrentView);
        Assert.Equal(RuntimeRepairScope.VCRedist, _main.RuntimeRepairViewModel.Scope);
        Assert.True(_main.IsVcRepairSelected);
        Assert.False(_main.IsDashboardSelected);
        Assert.Equal("C++ 修复", _main.CurrentSectionTitle);
        _main.NavigateToCommand.Execute("DotNetRepair");
        Assert.Same(_main.RuntimeRepairViewModel, _main.CurrentView);
        Assert.Equal(RuntimeRepairScope.DotNet, _main.RuntimeRepairViewModel.Scope);

        // Settings is opened from the error-code page, and toggling back must return there, not to
        // the dashboard.
        _main.NavigateToCommand.Execute("ErrorCodeRepair");
        _main.ToggleSettingsCommand.Execute(null);
        Assert.Same(_main.SettingsViewModel, _main.CurrentView);
        Assert.True(_main.IsSettingsSelected);
        // While settings is shown, the button's tooltip switches to the return-to-workspace text.
        Assert.Equal("返回工作区", _main.SettingsButtonTooltip);
        _main.ToggleSettingsCommand.Execute(null);
        Assert.Same(_main.ErrorCodeRepairViewModel, _main.CurrentView);
        Assert.True(_main.IsErrorCodeRepairSelected);

        // The support pages tell the shared unread state which page is visible.
        _main.ShowSupportTickets();
        Assert.Same(_main.SupportTicketsViewModel, _main.CurrentView);
        Assert.True(_main.SupportUnreadState.IsTicketsActive);
        // An unknown page name falls back to the dashboard, and leaving the tickets page clears
        // its active flag.
        _main.NavigateToCommand.Execute("NoSuchPage");
        Assert.Same(_main.DashboardViewModel, _main.CurrentView);
        Assert.Equal("Dashboard", _main.CurrentViewName);
        Assert.False(_main.SupportUnreadState.IsTicketsActive);
    }

    [Fact]
    public void Back_from_settings_to_a_support_page_marks_it_read()
    {
        _main.ShowSupportChat();
        _main.ToggleSettingsCommand.Execute(null);
        // An agent reply that arrives while Settings is shown is counted as unread.
        _main.SupportUnreadState.AddChatUnread();

        // Returning from settings to the chat page marks it visible again, which resets its unread
        // count to zero.
        _main.ToggleSettingsCommand.Execute(null);

        Assert.Same(_main.SupportChatViewModel, _main.CurrentView);
        Assert.Equal(0, _main.SupportUnreadState.ChatUnreadCount);
    }

    [Fact]
    public void A_busy_page_blocks_navigation_and_the_settings_toggle()
    {
        _main.NavigateToCommand.Execute("GameRepair");
        // A scan running on the game page makes that page busy.
        _main.GameRepairViewModel.IsScanning = true;

        _main.NavigateToCommand.Execute("DllRepair");
        _main.ToggleSettingsCommand.Execute(null);

        // Neither the navigation nor the settings toggle took effect while the page was busy.
        Assert.Same(_main.GameRepairViewModel, _main.CurrentView);
        Assert.True(_main.IsGameRepairSelected);
        Assert.False(_main.IsDllRepairSelected);

        _main.GameRepairViewModel.IsScanning = false;
        // With the page idle, turning navigation off still blocks a page change, so both
        // conditions are checked separately.
        _main.IsNavigationEnabled = false;
        _main.NavigateToCommand.Execute("DllRepair");
        Assert.Same(_main.GameRepairViewModel, _main.CurrentView);

        _main.IsNavigationEnabled = true;
        _main.NavigateToCommand.Execute("DllRepair");
        Assert.Same(_main.DllRepairViewModel, _main.CurrentView);
    }

    [Fact]
    public async Task A_failed_scanning_page_returns_to_the_dashboard_and_unlocks_navigation()
    {
        // This handler throws as soon as the scanning page changes its phase, which makes the scan
        // run fail.
        _main.ScanningViewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ScanningViewModel.CurrentPhase))
            {
                throw new InvalidOperationException("进度页出错");
            }
        };

        // The await must finish without throwing for the test to pass, so the command handles the
        // failure itself.
        await _main.RunScanCommand.ExecuteAsync(null);

        Assert.False(_main.IsScanningViewActive);
        Assert.Same(_main.DashboardViewModel, _main.CurrentView);
        // Navigation works again, which shows the failure path re-enabled it.
        _main.NavigateToCommand.Execute("DllRepair");
        Assert.Same(_main.DllRepairViewModel, _main.CurrentView);
    }
}
