/*
 * Tests the app's payment and licence clients against a payment server run in the test process,
 * and also tests the settings store. InitializeAsync builds the server and adds middleware that
 * counts calls to the licence-validate route. It then starts the server and fills the client
 * settings with the server's address. The tests cover an order going from created to paid to
 * licensed, a stored key the server refuses, and settings that round-trip and fall back to
 * defaults on a corrupt file.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using PaymentServer;
using PaymentService.Contracts.Licenses;
using PaymentService.Contracts.Payments;
using VCRedistFix.Models;
using VCRedistFix.Services;
using Xunit;

namespace VCRedistFix.Tests;

public sealed class PaymentAppTests : IAsyncLifetime
{
    /// <summary>
    /// Only a path here: the folder is created by the tests that need it, so DisposeAsync checks
    /// that it exists before deleting.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "dlldoctor-payapp-" + Guid.NewGuid().ToString("N"));
    private WebApplication _app = null!;
    private PaymentClientSettings _settings = null!;
    /// <summary>
    /// The server handles requests on its own threads, so this counter is raised with Interlocked.
    /// </summary>
    private int _validateCalls;

    public async Task InitializeAsync()
    {
        var app = PaymentServerApp.Build([]);
        // Middleware added before start sees every request; it counts validate calls and then
        // passes the request on.
        app.Use(async (context, next) =>
        {
            if (context.Request.Path == "/api/licenses/validate")
            {
                Interlocked.Increment(ref _validateCalls);
            }

            await next();
        });
        (_app, var baseAddress) = await StandIns.StartAsync(app);
        _settings = new PaymentClientSettings
        {
            BaseUrl = baseAddress.ToString().TrimEnd('/'),
            AppCode = "DLLDOCTOR_WIN",
            ProductCode = "DLLDOCTOR",
            SkuCode = "DLLDOCTOR_PRO",
            ProductName = "DLLDoctor",
            SkuName = "专业版（永久）",
            ClientVersion = "1.0.0"
        };
    }

    public async Task DisposeAsync()
    {
        await _app.DisposeAsync();
        if (Directory.Exists(_folder))
        {
            Directory.Delete(_folder, recursive: true);
        }
    }

    [Fact]
    public async Task App_client_creates_and_queries_an_unpaid_order_and_gets_a_licence_once_it_is_paid()
    {
        var fingerprint = new DeviceFingerprintService();
        using var client = new PaymentServiceClient(_settings, fingerprint, new ChannelAttributionService(_settings));

        var created = await client.CreateOrderAsync(new CreateOrderRequest
        {
            ProductCode = _settings.ProductCode,
            SkuCode = _settings.SkuCode,
            PayChannel = "WECHAT_NATIVE",
            DeviceId = fingerprint.GetDeviceId(),
            MachineCode = fingerprint.GetMachineCode()
        });
        var unpaid = await client.GetOrderAsync(created.OrderNo);

        // Before payment the order is Created, can still be paid, and cannot yet produce a
        // licence.
        Assert.Equal("Created", unpaid.Status);
        Assert.True(unpaid.CanContinuePay);
        Assert.False(unpaid.CanIssueLicense);

        // Paying is the test's own step, through the library client's mock route.
        using var http = new HttpClient { BaseAddress = new Uri(_settings.BaseUrl + "/") };
        // A separate library client is used only for the mock payment route.
        var library = new PaymentClient.CSharp.PaymentServiceClient(http, new PaymentClient.CSharp.PaymentClientCredentials
        {
            AppCode = _settings.AppCode,
            ProductCode = _settings.ProductCode
        });
        await library.MockPaidAsync(new MockPaymentNotifyRequest { OrderNo = created.OrderNo, PayChannel = "WECHAT_NATIVE" });

        var paid = await client.GetOrderAsync(created.OrderNo);
        // The licence is requested for the same order and the same device and machine codes the
        // order was created with.
        var licence = await client.IssueLicenseAsync(new IssueLicenseRequest
        {
            OrderNo = created.OrderNo,
            DeviceId = fingerprint.GetDeviceId(),
            MachineCode = fingerprint.GetMachineCode()
        });

        Assert.True(paid.CanIssueLicense);
        Assert.False(string.IsNullOrWhiteSpace(licence.LicenseKey));
    }

    [Fact]
    public async Task Stored_key_refused_by_the_server_leaves_the_repair_unauthorized()
    {
        var licenseFile = Path.Combine(_folder, "license.json");
        Directory.CreateDirectory(_folder);
        // A stored key the server has never issued, so validation must refuse it.
        File.WriteAllText(licenseFile, """{"LicenseKey":"STORED-KEY"}""");
        var flow = new AuthorizationFlowService(
            _settings,
            new DeviceFingerprintService(),
            new ChannelAttributionService(_settings),
            licenseFile);

        // The refusal leads to the payment window, which cannot open here, so the check ends in false.
        var authorized = await flow.EnsureAuthorizedAsync(null);

        Assert.False(authorized);
        // The stored key was validated exactly once during the check.
        Assert.Equal(1, _validateCalls);
        // After the refusal the licence file is left exactly as it was.
        Assert.Equal("""{"LicenseKey":"STORED-KEY"}""", File.ReadAllText(licenseFile));
    }

    [Fact]
    public void Settings_store_saves_loads_back_and_falls_back_to_defaults_on_a_corrupt_file()
    {
        var path = Path.Combine(_folder, "settings.json");
        var store = new SettingsStore(path);

        // With no file yet, Load returns defaults, and StartWithWindows defaults to true.
        var missing = store.Load();
        store.Save(new UserSettings { AutoScanOnStartup = true, MinimizeToTray = false, SelectedLanguage = "中文" });
        // A fresh store reads the values back, which shows they came from disk and not from
        // memory.
        var loaded = new SettingsStore(path).Load();
        // Invalid JSON makes Load fall back to defaults instead of throwing: AutoScanOnStartup is
        // false and the language is English.
        File.WriteAllText(path, "{ not json");
        var corrupt = store.Load();

        Assert.True(missing.StartWithWindows);
        Assert.True(loaded.AutoScanOnStartup);
        Assert.False(loaded.MinimizeToTray);
        Assert.Equal("中文", loaded.SelectedLanguage);
        Assert.NotNull(corrupt);
        Assert.False(corrupt.AutoScanOnStartup);
        Assert.Equal("English", corrupt.SelectedLanguage);
    }
}
