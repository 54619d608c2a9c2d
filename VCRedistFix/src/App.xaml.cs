using System.Text.Json;
using System.Windows;
using Serilog;
using Serilog.Events;
using VCRedistFix.Services;
using VCRedistFix.ViewModels;

namespace VCRedistFix;

public partial class App : Application
{
    /// <summary>
    /// Builds every service and view model by hand, each once, and passes shared instances to
    /// several consumers.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The saved settings are read first, because they decide the log level.
        var settingsStore = new SettingsStore();
        var userSettings = settingsStore.Load();
        var logDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DLLDoctor",
            "Logs");
        // Daily rolling makes Serilog add the date to "dlldoctor-" in each file name.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Is(userSettings.EnableDetailedLogging ? LogEventLevel.Debug : LogEventLevel.Information)
            .WriteTo.File(Path.Combine(logDirectory, "dlldoctor-.log"), rollingInterval: RollingInterval.Day)
            .CreateLogger();
        Log.Information("DLLDoctor starting");

        // A missing appsettings.json, Payment section or Support BaseUrl throws here, before the
        // main window exists.
        using var appSettings = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
        var paymentSettings = appSettings.RootElement.GetProperty("Payment")
            .Deserialize<PaymentClientSettings>()!;
        var supportBaseUrl = appSettings.RootElement.GetProperty("Support").GetProperty("BaseUrl").GetString()!;

        // Services, each created once.
        var vcRedistDetection = new VCRedistDetectionService();
        var vcRedistInstallation = new VCRedistInstallationService();
        var dotNetDetection = new DotNetDetectionService(new WindowsDotNetRegistryReader());
        var dotNetRepair = new DotNetRepairService(dotNetDetection);
        var dllScanner = new DllScannerService();
        var ucrtService = new UcrtService();
        var directXService = new DirectXService();
        var systemRepair = new SystemRepairService(dllScanner, ucrtService, vcRedistInstallation, vcRedistDetection);
        var junkFileCleanup = new JunkFileCleanupService(new WindowsJunkFileRecycleBin());
        var systemInsights = new SystemInsightsService();
        var gameDependencyScan = new GameDependencyScanService();
        var deviceFingerprint = new DeviceFingerprintService();
        // deviceFingerprint and channelAttribution are single instances shared by authorization
        // and support.
        var channelAttribution = new ChannelAttributionService(paymentSettings);
        var authorizationFlow = new AuthorizationFlowService(paymentSettings, deviceFingerprint, channelAttribution);
        var supportService = new SupportService(supportBaseUrl, deviceFingerprint);

        // One unread state for both support pages and the main window, and one read-state store for both pages.
        var supportUnreadState = new SupportUnreadState();
        var supportReadStateStore = new SupportReadStateStore();

        // One runtime page, shared by its four navigation entries and the error-code page.
        var runtimeRepairViewModel = new RuntimeRepairViewModel(
            vcRedistDetection, dotNetDetection, dotNetRepair, directXService, authorizationFlow, systemInsights);

        var mainViewModel = new MainViewModel(
            new DashboardViewModel(
                vcRedistDetection, dotNetDetection, directXService, dllScanner, ucrtService, systemInsights, authorizationFlow),
            new SettingsViewModel(settingsStore),
            new ScanningViewModel(),
            new DllRepairViewModel(dllScanner, systemRepair, directXService, authorizationFlow, systemInsights),
            runtimeRepairViewModel,
            new RepairingViewModel(directXService, systemRepair, vcRedistDetection, dotNetDetection, dotNetRepair, junkFileCleanup),
            new SupportChatViewModel(supportService, supportUnreadState, supportReadStateStore),
            new SupportTicketsViewModel(supportService, supportUnreadState, supportReadStateStore),
            supportUnreadState,
            systemInsights,
            new GameScanViewModel(gameDependencyScan));

        // DataContext is set before Show so bindings resolve on the first render.
        MainWindow = new MainWindow { DataContext = mainViewModel };
        MainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Log.Information("DLLDoctor exiting");
        // Flushed before base.OnExit so buffered events reach the log file.
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
