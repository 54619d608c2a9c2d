using Microsoft.AspNetCore.Builder;
using PaymentClient.CSharp;
using PaymentServer;
using PaymentService.Contracts.Licenses;
using PaymentService.Contracts.Payments;
using PaymentService.Contracts.Telemetry;
using Xunit;

namespace VCRedistFix.Tests;

public sealed class PaymentClientTests : IAsyncLifetime
{
    private const string AppCode = "DLLDOCTOR_WIN";
    private const string ProductCode = "DLLDOCTOR";
    private const string SkuCode = "DLLDOCTOR_PRO";
    private WebApplication _app = null!;
    private Uri _baseAddress = null!;

    public async Task InitializeAsync() => (_app, _baseAddress) = await StandIns.StartAsync(PaymentServerApp.Build([]));

    public async Task DisposeAsync() => await _app.DisposeAsync();

    [Fact]
    public async Task Opens_a_session_by_itself_when_there_is_no_app_secret_and_reuses_it()
    {
        var paths = new List<string>();
        var client = new PaymentServiceClient(
            new HttpClient(new RecordingHandler(paths)) { BaseAddress = _baseAddress },
            Credentials());

        await client.GetProductSkusAsync();
        await client.GetProductSkusAsync();

        Assert.Equal(
            ["/api/client-sessions/init", "/api/products/DLLDOCTOR/skus", "/api/products/DLLDOCTOR/skus"],
            paths);
    }

    [Fact]
    public async Task Created_order_queries_as_unpaid()
    {
        var client = Client(Credentials());

        var created = await CreateOrderAsync(client);
        var queried = await client.GetOrderAsync(created.OrderNo);

        Assert.Equal("Created", created.Status);
        Assert.Equal("Created", queried.Status);
        Assert.True(queried.CanContinuePay);
        Assert.False(queried.CanIssueLicense);
        Assert.Equal(created.QrContent, queried.QrContent);
        Assert.Equal(created.Amount, queried.Amount);
    }

    [Fact]
    public async Task Order_marked_paid_through_mock_gets_a_licence()
    {
        var client = Client(Credentials());
        var order = await CreateOrderAsync(client);

        var paid = await client.MockPaidAsync(new MockPaymentNotifyRequest { OrderNo = order.OrderNo, PayChannel = order.PayChannel });
        var license = await client.IssueLicenseAsync(new IssueLicenseRequest { OrderNo = order.OrderNo, DeviceId = "DEVICE-1" });

        Assert.Equal("Paid", paid.Status);
        Assert.True(paid.CanIssueLicense);
        Assert.False(string.IsNullOrWhiteSpace(license.LicenseKey));
        Assert.Equal(SkuCode, license.SkuCode);
    }

    [Fact]
    public async Task Licence_validation_is_refused_and_resolves_to_invalid()
    {
        var client = Client(Credentials());

        var result = await client.ValidateLicenseAsync(new ValidateLicenseRequest { ProductCode = ProductCode, LicenseKey = "ANY-KEY" });

        Assert.False(result.Valid);
        Assert.False(string.IsNullOrWhiteSpace(result.Status));
        Assert.Equal(LicenseClientState.Invalid, LicenseClientStateResolver.Resolve(result));
        Assert.Equal(result.Reason, LicenseClientStateResolver.BuildUserMessage(result));
    }

    [Fact]
    public async Task Lists_the_product_skus()
    {
        var result = await Client(Credentials()).GetProductSkusAsync();

        Assert.Contains(result.Items, sku => sku.SkuCode == SkuCode && sku.PriceAmount == 39.9m);
    }

    [Fact]
    public async Task Telemetry_events_are_counted_per_installation_from_the_credentials()
    {
        var client = Client(Credentials());

        var first = await client.ReportTelemetryEventAsync(new ClientTelemetryEventRequest { EventType = "Startup" });
        var second = await client.ReportTelemetryEventAsync(new ClientTelemetryEventRequest { EventType = "Startup" });

        Assert.True(first.IsNewInstallation);
        Assert.False(second.IsNewInstallation);
        Assert.Equal(first.InstallationId, second.InstallationId);
        Assert.Equal(2u, second.StartupCount);
        Assert.Equal(2u, second.EventCount);
    }

    [Fact]
    public async Task Unsuccessful_answer_becomes_ApiException_with_message_code_status_and_path()
    {
        var error = await Assert.ThrowsAsync<ApiException>(() => Client(Credentials()).GetOrderAsync("NO-SUCH-ORDER"));

        Assert.Equal("订单不存在。", error.Message);
        Assert.Equal("ORDER_NOT_FOUND", error.Code);
        Assert.Equal(404, error.HttpStatusCode);
        Assert.Equal("/api/payment/orders/query", error.RequestPath);
    }

    [Fact]
    public async Task Missing_AppCode_or_ProductCode_is_refused_before_any_call()
    {
        var noAppCode = Credentials();
        noAppCode.AppCode = " ";
        var noProductCode = Credentials();
        noProductCode.ProductCode = "";

        await Assert.ThrowsAsync<InvalidOperationException>(() => CreateOrderAsync(Client(noAppCode)));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Client(noProductCode).InitializeSessionAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(() => Client(noProductCode).GetProductSkusAsync());
    }

    [Fact]
    public async Task App_secret_mode_works_with_the_right_secret_and_is_refused_with_a_wrong_one()
    {
        var (app, baseAddress) = await StandIns.StartAsync(PaymentServerApp.Build(["--PaymentServer:AppSecret=right-secret"]));
        await using var _ = app;
        var right = Credentials();
        right.AppSecret = "right-secret";
        var wrong = Credentials();
        wrong.AppSecret = "wrong-secret";

        var sentHeaders = new List<string>();
        var order = await CreateOrderAsync(
            new PaymentServiceClient(new HttpClient(new RecordingHandler([], sentHeaders)) { BaseAddress = baseAddress }, right));
        var error = await Assert.ThrowsAsync<ApiException>(
            () => CreateOrderAsync(new PaymentServiceClient(new HttpClient { BaseAddress = baseAddress }, wrong)));

        Assert.Equal("Created", order.Status);
        Assert.Equal(401, error.HttpStatusCode);
        Assert.DoesNotContain("right-secret", sentHeaders);
    }

    [Theory]
    [InlineData(true, "Expired", "过期", null, null, LicenseClientState.Active)]
    [InlineData(false, "Expired", "设备不匹配", null, null, LicenseClientState.Expired)]
    [InlineData(false, "Invalid", "license expired", null, null, LicenseClientState.Expired)]
    [InlineData(false, "Revoked", null, null, null, LicenseClientState.Revoked)]
    [InlineData(false, "Invalid", "授权已被吊销", null, null, LicenseClientState.Revoked)]
    [InlineData(false, "Invalid", "授权已绑定其他设备", null, null, LicenseClientState.DeviceMismatch)]
    [InlineData(false, "Invalid", null, "PRO", null, LicenseClientState.SkuInsufficient)]
    [InlineData(false, "Invalid", null, null, 2, LicenseClientState.SkuInsufficient)]
    [InlineData(false, "Invalid", "当前档位不足", null, null, LicenseClientState.SkuInsufficient)]
    [InlineData(false, "Invalid", null, null, null, LicenseClientState.Invalid)]
    public void LicenseClientStateResolver_maps_status_reason_and_requirements(
        bool valid, string status, string? reason, string? requiredSku, int? requiredLevel, LicenseClientState expected)
    {
        var result = new ValidateLicenseResult
        {
            Valid = valid, Status = status, Reason = reason, RequiredSkuCode = requiredSku, RequiredAccessLevel = (uint?)requiredLevel
        };

        Assert.Equal(expected, LicenseClientStateResolver.Resolve(result));
        if (expected == LicenseClientState.Invalid)
        {
            Assert.Equal("授权无效。", LicenseClientStateResolver.BuildUserMessage(result));
        }
    }

    private static PaymentClientCredentials Credentials() => new()
    {
        AppCode = AppCode,
        ProductCode = ProductCode,
        InstallId = "INSTALL-1",
        DeviceId = "DEVICE-1",
        MachineCode = "MACHINE-1",
        ClientVersion = "1.0.0"
    };

    private PaymentServiceClient Client(PaymentClientCredentials credentials) =>
        new(new HttpClient { BaseAddress = _baseAddress }, credentials);

    private static Task<CreateOrderResult> CreateOrderAsync(PaymentServiceClient client) =>
        client.CreateOrderAsync(new CreateOrderRequest { SkuCode = SkuCode, PayChannel = "WECHAT_NATIVE" });

    private sealed class RecordingHandler(List<string> paths, List<string>? headerValues = null) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            paths.Add(request.RequestUri!.AbsolutePath);
            headerValues?.AddRange(request.Headers.SelectMany(header => header.Value));
            return base.SendAsync(request, cancellationToken);
        }
    }
}
