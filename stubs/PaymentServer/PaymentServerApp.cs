// Stand-in for the maker's payment/licence server, which cannot be had here. It speaks the protocol of
// 001's PaymentServiceClient (signed requests, AES-GCM sealed bodies, {success, code, message, data} answers)
// and keeps its state in memory. Orders stay unpaid until api/payment/notify/mock marks them paid (only tests
// call it), a licence is issued only for a paid order, and licence validation always refuses.
// Configuration (environment, command line such as --PaymentServer:AppSecret=..., or an appsettings.json):
//   PaymentServer:AppCode     default DLLDOCTOR_WIN
//   PaymentServer:ProductCode default DLLDOCTOR (SKUs DLLDOCTOR_PRO and DLLDOCTOR_YEAR)
//   PaymentServer:AppSecret   default empty: only session credentials from api/client-sessions/init are accepted
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using PaymentService.Contracts.Common;
using PaymentService.Contracts.Licenses;
using PaymentService.Contracts.Payments;
using PaymentService.Contracts.Sessions;
using PaymentService.Contracts.Telemetry;

namespace PaymentServer;

public static class PaymentServerApp
{
    private const string WechatChannel = "WECHAT_NATIVE";
    private const string AlipayChannel = "ALIPAY_QR";
    private static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(2);
    private static readonly TimeSpan OrderLifetime = TimeSpan.FromMinutes(15);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private static readonly ProductSkuPriceItem[] Skus =
    [
        new() { SkuCode = "DLLDOCTOR_PRO", SkuName = "专业版（永久）", PriceAmount = 39.9m, CurrencyCode = "CNY", LicenseType = "Perpetual", AccessLevel = 1, DeviceLimit = 1 },
        new() { SkuCode = "DLLDOCTOR_YEAR", SkuName = "专业版（一年）", PriceAmount = 19.9m, CurrencyCode = "CNY", LicenseType = "Subscription", AccessLevel = 1, DurationDays = 365, DeviceLimit = 1 }
    ];

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var section = builder.Configuration.GetSection("PaymentServer");
        var appCode = section["AppCode"] is { Length: > 0 } code ? code : "DLLDOCTOR_WIN";
        var productCode = section["ProductCode"] is { Length: > 0 } product ? product : "DLLDOCTOR";
        var appSecret = section["AppSecret"] ?? string.Empty;
        var app = builder.Build();

        var gate = new object();
        var sessions = new Dictionary<string, (string Secret, DateTimeOffset ExpiresAt)>();
        var orders = new Dictionary<string, Order>();
        var licensesByOrder = new Dictionary<string, IssueLicenseResult>();
        var installations = new Dictionary<string, Installation>();
        var orderCounter = 0;
        ulong eventCounter = 0;

        // Checks app code, credential and signature over the raw body, then opens the AES-GCM envelope if there is one.
        async Task<IResult> Signed(HttpRequest request, Func<string, IResult> handle)
        {
            using var reader = new StreamReader(request.Body, Encoding.UTF8);
            var body = await reader.ReadToEndAsync();
            var headers = request.Headers;
            var timestamp = headers["X-Client-Timestamp"].ToString();
            var nonce = headers["X-Client-Nonce"].ToString();
            var token = headers["X-Client-Token"].ToString();
            if (headers["X-Client-App-Code"].ToString() != appCode)
            {
                return Fail(401, "UNAUTHORIZED", "未知的 AppCode。");
            }

            string? secret = null;
            if (token.Length > 0)
            {
                lock (gate)
                {
                    if (sessions.TryGetValue(token, out var session) && session.ExpiresAt > DateTimeOffset.UtcNow)
                    {
                        secret = session.Secret;
                    }
                }
            }
            else if (appSecret.Length > 0)
            {
                secret = appSecret;
            }

            if (secret is null)
            {
                return Fail(401, "UNAUTHORIZED", "客户端凭证无效或已过期。");
            }

            // The client signs the path exactly as it sent it, so take the raw request target.
            var rawTarget = request.HttpContext.Features.Get<IHttpRequestFeature>()?.RawTarget;
            var path = string.IsNullOrEmpty(rawTarget) ? (request.PathBase + request.Path).ToString() : rawTarget.Split('?')[0];
            var content = string.Join('\n', appCode, timestamp, nonce, request.Method.ToUpperInvariant(), path, body);
            var expected = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(content)));
            if (!string.Equals(expected, headers["X-Client-Signature"].ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return Fail(401, "BAD_SIGNATURE", "签名校验失败。");
            }

            try
            {
                return handle(OpenEnvelope(body, secret, appCode, timestamp, nonce));
            }
            catch (Exception ex) when (ex is JsonException or CryptographicException or FormatException)
            {
                return Fail(400, "BAD_REQUEST", "请求体无法解密或解析。");
            }
        }

        app.MapPost("api/client-sessions/init", (InitializeClientSessionRequest request) =>
        {
            if (request.AppCode != appCode)
            {
                return Fail(401, "UNAUTHORIZED", "未知的 AppCode。");
            }

            if (request.ProductCode != productCode)
            {
                return Fail(400, "UNKNOWN_PRODUCT", "未知的产品。");
            }

            var result = new InitializeClientSessionResult
            {
                AppCode = appCode,
                ProductCode = productCode,
                ClientToken = Guid.NewGuid().ToString("N"),
                SessionSecret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
                ExpiresAt = DateTimeOffset.UtcNow + SessionLifetime
            };
            lock (gate)
            {
                sessions[result.ClientToken] = (result.SessionSecret, result.ExpiresAt);
            }

            return Ok(result);
        });

        app.MapPost("api/payment/orders", (HttpRequest http) => Signed(http, json =>
        {
            var request = Body<CreateOrderRequest>(json);
            var sku = Skus.FirstOrDefault(s => s.SkuCode == request.SkuCode);
            if (request.ProductCode != productCode || sku is null)
            {
                return Fail(400, "UNKNOWN_SKU", "未知的产品或套餐。");
            }

            if (request.PayChannel is not (WechatChannel or AlipayChannel))
            {
                return Fail(400, "UNSUPPORTED_CHANNEL", "不支持的支付渠道。");
            }

            lock (gate)
            {
                var orderNo = $"PO{DateTime.UtcNow:yyyyMMddHHmmss}{++orderCounter:D4}";
                var order = new Order
                {
                    OrderNo = orderNo,
                    Sku = sku,
                    PayChannel = request.PayChannel,
                    QrContent = $"payment-standin://{request.PayChannel.ToLowerInvariant()}/{orderNo}",
                    ExpireTime = DateTimeOffset.UtcNow + OrderLifetime
                };
                orders[orderNo] = order;
                return Ok(new CreateOrderResult
                {
                    OrderNo = orderNo,
                    PayChannel = order.PayChannel,
                    Amount = sku.PriceAmount,
                    QrContent = order.QrContent,
                    Status = order.Status,
                    ExpireTime = order.ExpireTime
                });
            }
        }));

        app.MapPost("api/payment/orders/query", (HttpRequest http) => Signed(http, json =>
        {
            var request = Body<QueryOrderRequest>(json);
            lock (gate)
            {
                return orders.TryGetValue(request.OrderNo ?? string.Empty, out var order)
                    ? Ok(ToQueryResult(order, licensesByOrder.ContainsKey(order.OrderNo)))
                    : OrderNotFound();
            }
        }));

        app.MapPost("api/payment/notify/mock", (HttpRequest http) => Signed(http, json =>
        {
            var request = Body<MockPaymentNotifyRequest>(json);
            lock (gate)
            {
                if (!orders.TryGetValue(request.OrderNo, out var order))
                {
                    return OrderNotFound();
                }

                if (request.Amount.HasValue && request.Amount.Value != order.Sku.PriceAmount)
                {
                    return Fail(400, "AMOUNT_MISMATCH", "支付金额与订单金额不一致。");
                }

                var paid = string.Equals(request.MockStatus, "Success", StringComparison.OrdinalIgnoreCase);
                if (order.Status == "Created")
                {
                    if (paid)
                    {
                        order.PaidTime = DateTimeOffset.UtcNow;
                        order.ChannelTradeNo = request.ChannelTradeNo ?? $"MOCK{order.OrderNo}";
                    }
                    else
                    {
                        order.Closed = true;
                    }
                }
                else if (paid && order.Status != "Paid")
                {
                    return Fail(409, "ORDER_CLOSED", "订单已关闭或已过期，不能支付。");
                }

                return Ok(ToQueryResult(order, licensesByOrder.ContainsKey(order.OrderNo)));
            }
        }));

        app.MapPost("api/licenses/issue", (HttpRequest http) => Signed(http, json =>
        {
            var request = Body<IssueLicenseRequest>(json);
            lock (gate)
            {
                if (!orders.TryGetValue(request.OrderNo, out var order))
                {
                    return OrderNotFound();
                }

                if (order.Status != "Paid")
                {
                    return Fail(409, "ORDER_NOT_PAID", "订单尚未支付，不能签发授权。");
                }

                // One licence per order: asking again answers the licence already issued.
                if (!licensesByOrder.TryGetValue(order.OrderNo, out var license))
                {
                    license = new IssueLicenseResult
                    {
                        LicenseNo = $"LIC{order.OrderNo}",
                        LicenseKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(20)),
                        SkuCode = order.Sku.SkuCode,
                        SkuName = order.Sku.SkuName,
                        AccessLevel = order.Sku.AccessLevel,
                        PreviousLicenseNo = request.PreviousLicenseNo,
                        Status = "Active",
                        ExpireTime = order.Sku.DurationDays is { } days ? order.PaidTime!.Value.AddDays(days) : null
                    };
                    licensesByOrder[order.OrderNo] = license;
                }

                return Ok(license);
            }
        }));

        // The licence check stays in force: this stand-in accepts no licence, not even one it issued.
        app.MapPost("api/licenses/validate", (HttpRequest http) => Signed(http, json =>
        {
            var request = Body<ValidateLicenseRequest>(json);
            return Ok(new ValidateLicenseResult
            {
                Valid = false,
                ProductCode = request.ProductCode,
                Status = "Invalid",
                Reason = "授权无效：本地替身服务器不认可任何授权。"
            });
        }));

        app.MapGet("api/products/{code}/skus", (HttpRequest http, string code) => Signed(http, _ =>
            code == productCode
                ? Ok(new ProductSkuListResult { Items = [.. Skus] })
                : Fail(404, "UNKNOWN_PRODUCT", "未知的产品。")));

        app.MapPost("api/client-telemetry/events", (HttpRequest http) => Signed(http, json =>
        {
            var request = Body<ClientTelemetryEventRequest>(json);
            var installKey = request.InstallId ?? request.DeviceId ?? request.MachineCode;
            if (string.IsNullOrWhiteSpace(request.EventType) || string.IsNullOrWhiteSpace(installKey))
            {
                return Fail(400, "BAD_REQUEST", "缺少事件类型或安装标识。");
            }

            lock (gate)
            {
                var isNew = !installations.TryGetValue(installKey, out var installation);
                if (installation is null)
                {
                    installation = new Installation { Id = (ulong)installations.Count + 1 };
                    installations[installKey] = installation;
                }

                installation.EventCount++;
                if (string.Equals(request.EventType, "Install", StringComparison.OrdinalIgnoreCase))
                {
                    installation.InstallReportCount++;
                }
                else if (string.Equals(request.EventType, "Startup", StringComparison.OrdinalIgnoreCase))
                {
                    installation.StartupCount++;
                }

                return Ok(new ClientTelemetryEventResult
                {
                    EventId = ++eventCounter,
                    InstallationId = installation.Id,
                    EventType = request.EventType,
                    IsNewInstallation = isNew,
                    InstallReportCount = installation.InstallReportCount,
                    StartupCount = installation.StartupCount,
                    EventCount = installation.EventCount,
                    ServerReceivedAt = DateTimeOffset.UtcNow
                });
            }
        }));

        return app;
    }

    private static string OpenEnvelope(string body, string secret, string appCode, string timestamp, string nonce)
    {
        using var document = JsonDocument.Parse(body.Length == 0 ? "null" : body);
        if (document.RootElement.ValueKind != JsonValueKind.Object || !document.RootElement.TryGetProperty("cipherText", out _))
        {
            return body;
        }

        var envelope = document.RootElement.Deserialize<EncryptedRequestEnvelope>(JsonOptions)!;
        var envelopeTimestamp = envelope.Timestamp.ToString(CultureInfo.InvariantCulture);
        if (envelope.Version != "v1" || envelope.Algorithm != "AES-256-GCM" || envelope.Nonce != nonce || envelopeTimestamp != timestamp)
        {
            throw new CryptographicException("The envelope does not match the signed request.");
        }

        var key = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', secret, appCode, nonce, timestamp)));
        var aad = Encoding.UTF8.GetBytes(string.Join('\n', envelope.Version, envelope.Algorithm, appCode, timestamp, nonce));
        var cipherText = Convert.FromBase64String(envelope.CipherText);
        var plainText = new byte[cipherText.Length];
        using var aesGcm = new AesGcm(key, 16);
        aesGcm.Decrypt(Convert.FromBase64String(envelope.Iv), cipherText, Convert.FromBase64String(envelope.Tag), plainText, aad);
        return Encoding.UTF8.GetString(plainText);
    }

    private static T Body<T>(string json) =>
        JsonSerializer.Deserialize<T>(json, JsonOptions) ?? throw new JsonException("The request body is empty.");

    private static QueryOrderResult ToQueryResult(Order order, bool licensed) => new()
    {
        OrderNo = order.OrderNo,
        Amount = order.Sku.PriceAmount,
        PayChannel = order.PayChannel,
        QrContent = order.QrContent,
        Status = order.Status,
        LicenseStatus = licensed ? "Issued" : "None",
        ChannelOrderNo = order.ChannelTradeNo,
        ExpireTime = order.ExpireTime,
        PaidTime = order.PaidTime,
        CanContinuePay = order.Status == "Created",
        CanIssueLicense = order.Status == "Paid"
    };

    private static IResult Ok<T>(T data) =>
        Results.Json(new ApiResponse<T> { Success = true, Code = "OK", Message = "成功", Data = data }, JsonOptions);

    private static IResult Fail(int statusCode, string code, string message) =>
        Results.Json(new ApiResponse<object> { Success = false, Code = code, Message = message }, JsonOptions, statusCode: statusCode);

    private static IResult OrderNotFound() => Fail(404, "ORDER_NOT_FOUND", "订单不存在。");

    private sealed class Order
    {
        public required string OrderNo { get; init; }
        public required ProductSkuPriceItem Sku { get; init; }
        public required string PayChannel { get; init; }
        public required string QrContent { get; init; }
        public DateTimeOffset ExpireTime { get; init; }
        public DateTimeOffset? PaidTime { get; set; }
        public string? ChannelTradeNo { get; set; }
        public bool Closed { get; set; }

        // Unpaid orders are Created until ExpireTime, then Expired.
        public string Status => PaidTime.HasValue ? "Paid" : Closed ? "Closed" : DateTimeOffset.UtcNow < ExpireTime ? "Created" : "Expired";
    }

    private sealed class Installation
    {
        public ulong Id { get; init; }
        public uint InstallReportCount { get; set; }
        public uint StartupCount { get; set; }
        public uint EventCount { get; set; }
    }
}
