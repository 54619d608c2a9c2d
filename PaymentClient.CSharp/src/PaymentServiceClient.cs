/*
 * Wraps the payment service's HTTP API. Each public call serializes its request with web JSON
 * defaults, may encrypt it into an AES-GCM envelope, signs it with HMAC-SHA256 headers and unwraps
 * the ApiResponse envelope, throwing ApiException on failure. Signing uses either a fixed
 * AppSecret or, when that is blank and AutoInitializeSession is set, a short-lived session that
 * PostAsync and GetAsync open or renew before sending. The session token, secret and expiry are
 * instance state shared by all calls, and renewal is serialized by a semaphore. Without
 * credentials, requests go out unsigned and unencrypted.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PaymentService.Contracts.Common;
using PaymentService.Contracts.Licenses;
using PaymentService.Contracts.Payments;
using PaymentService.Contracts.Sessions;
using PaymentService.Contracts.Telemetry;

namespace PaymentClient.CSharp;

public sealed class PaymentServiceClient
{
    private const string EnvelopeVersion = "v1";
    private const string EnvelopeAlgorithm = "AES-256-GCM";
    /// <summary>
    /// GCM tag length in bytes, used both to size the tag buffer and to construct AesGcm.
    /// </summary>
    private const int AesGcmTagSize = 16;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the same options serialize
    /// requests and envelopes and read responses.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;
    private readonly PaymentClientCredentials? _credentials;
    /// <summary>
    /// Admits one session renewal at a time, so concurrent requests do not each initialize a
    /// session.
    /// </summary>
    private readonly SemaphoreSlim _sessionLock = new(1, 1);
    /// <summary>
    /// Session state written only by InitializeSessionAsync; IsSessionExpiring treats the session
    /// as usable only when all three are present.
    /// </summary>
    private string? _clientToken;
    private string? _sessionSecret;
    private DateTimeOffset? _sessionExpiresAt;

    /// <summary>
    /// Without credentials, no headers are signed, no session is opened and no payload is
    /// encrypted; InitializeSessionAsync then throws.
    /// </summary>
    public PaymentServiceClient(HttpClient httpClient)
        : this(httpClient, null)
    {
    }

    public PaymentServiceClient(HttpClient httpClient, PaymentClientCredentials? credentials)
    {
        _httpClient = httpClient;
        _credentials = credentials;
    }

    public async Task<InitializeClientSessionResult> InitializeSessionAsync(CancellationToken cancellationToken = default)
    {
        EnsureBaseCredentials();

        var request = new InitializeClientSessionRequest
        {
            AppCode = _credentials!.AppCode,
            ProductCode = _credentials.ProductCode,
            ChannelCode = _credentials.ChannelCode,
            InstallId = _credentials.InstallId,
            DeviceId = _credentials.DeviceId,
            MachineCode = _credentials.MachineCode,
            ClientVersion = _credentials.ClientVersion
        };

        // Goes through PostPlainAsync, which skips session checks and signing, so a renewal
        // started by EnsureSessionIfNeededAsync does not call back into itself.
        var result = await PostPlainAsync<InitializeClientSessionRequest, InitializeClientSessionResult>(
            "api/client-sessions/init",
            request,
            cancellationToken);

        // Stored only after the call returns; a failed call throws first and leaves the previous
        // session values in place.
        _clientToken = result.ClientToken;
        _sessionSecret = result.SessionSecret;
        _sessionExpiresAt = result.ExpiresAt;
        return result;
    }

    public async Task<CreateOrderResult> CreateOrderAsync(CreateOrderRequest request, CancellationToken cancellationToken = default)
    {
        // Mutates the caller's request object in place before sending.
        ApplyCreateOrderDefaults(request);
        return await PostAsync<CreateOrderRequest, CreateOrderResult>("api/payment/orders", request, cancellationToken);
    }

    public async Task<ProductSkuListResult> GetProductSkusAsync(string? productCode = null, CancellationToken cancellationToken = default)
    {
        // A supplied code is trimmed, while the configured ProductCode is used as is; the result
        // is escaped because it becomes a path segment.
        productCode = string.IsNullOrWhiteSpace(productCode) ? _credentials?.ProductCode : productCode.Trim();
        if (string.IsNullOrWhiteSpace(productCode))
        {
            throw new InvalidOperationException("客户端查询套餐前必须提供 ProductCode。");
        }

        return await GetAsync<ProductSkuListResult>(
            $"api/products/{Uri.EscapeDataString(productCode)}/skus",
            cancellationToken);
    }

    public async Task<QueryOrderResult> GetOrderAsync(string orderNo, CancellationToken cancellationToken = default)
    {
        return await PostAsync<QueryOrderRequest, QueryOrderResult>(
            "api/payment/orders/query",
            new QueryOrderRequest { OrderNo = orderNo },
            cancellationToken);
    }

    public async Task<QueryOrderResult> MockPaidAsync(MockPaymentNotifyRequest request, CancellationToken cancellationToken = default)
    {
        // Sent without encryption even when EnablePayloadEncryption is on, but still
        // session-checked and signed.
        return await PostAsync<MockPaymentNotifyRequest, QueryOrderResult>(
            "api/payment/notify/mock",
            request,
            cancellationToken,
            encryptPayload: false);
    }

    public async Task<IssueLicenseResult> IssueLicenseAsync(IssueLicenseRequest request, CancellationToken cancellationToken = default)
    {
        return await PostAsync<IssueLicenseRequest, IssueLicenseResult>("api/licenses/issue", request, cancellationToken);
    }

    public async Task<ValidateLicenseResult> ValidateLicenseAsync(ValidateLicenseRequest request, CancellationToken cancellationToken = default)
    {
        return await PostAsync<ValidateLicenseRequest, ValidateLicenseResult>("api/licenses/validate", request, cancellationToken);
    }

    public async Task<ClientTelemetryEventResult> ReportTelemetryEventAsync(ClientTelemetryEventRequest request, CancellationToken cancellationToken = default)
    {
        // Fills only null fields, so an empty string set by the caller is kept.
        ApplyTelemetryDefaults(request);
        return await PostAsync<ClientTelemetryEventRequest, ClientTelemetryEventResult>("api/client-telemetry/events", request, cancellationToken);
    }

    /// <summary>
    /// Sends the JSON body with no authentication headers and no session check; only session
    /// initialization uses it.
    /// </summary>
    private async Task<TResponse> PostPlainAsync<TRequest, TResponse>(string uri, TRequest requestModel, CancellationToken cancellationToken)
    {
        var json = JsonSerializer.Serialize(requestModel, JsonOptions);
        var requestUri = BuildAbsoluteUri(uri);
        using var request = new HttpRequestMessage(HttpMethod.Post, requestUri);
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        return await ReadResponseAsync<TResponse>(response, requestUri.AbsolutePath, cancellationToken);
    }

    private async Task<TResponse> PostAsync<TRequest, TResponse>(
        string uri,
        TRequest requestModel,
        CancellationToken cancellationToken,
        bool encryptPayload = true)
    {
        // The session must be ready before CreateRequest runs, because encryption and signing read
        // the session secret and token.
        await EnsureSessionIfNeededAsync(cancellationToken);
        var json = JsonSerializer.Serialize(requestModel, JsonOptions);
        // Encryption needs both the per-call flag and EnablePayloadEncryption; with no credentials
        // the null comparison yields false.
        using var request = CreateRequest(HttpMethod.Post, uri, json, encryptPayload && _credentials?.EnablePayloadEncryption == true);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // Reports the resolved absolute path, the same path that was signed, in any ApiException.
        return await ReadResponseAsync<TResponse>(
            response,
            request.RequestUri?.AbsolutePath ?? uri,
            cancellationToken);
    }

    private async Task<TResponse> GetAsync<TResponse>(string uri, CancellationToken cancellationToken)
    {
        await EnsureSessionIfNeededAsync(cancellationToken);
        // GET requests are signed over an empty payload and carry no body.
        using var request = CreateRequest(HttpMethod.Get, uri, null);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        return await ReadResponseAsync<TResponse>(
            response,
            request.RequestUri?.AbsolutePath ?? uri,
            cancellationToken);
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, string uri, string? payload, bool encryptPayload = false)
    {
        var absoluteUri = BuildAbsoluteUri(uri);
        var request = new HttpRequestMessage(method, absoluteUri);

        // Encryption runs before signing, so the signature covers the envelope JSON actually sent,
        // and the timestamp and nonce created here are reused in the headers so both carry the
        // same values.
        var content = payload ?? string.Empty;
        string? timestampForEncryption = null;
        string? nonceForEncryption = null;
        if (encryptPayload)
        {
            timestampForEncryption = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            nonceForEncryption = Guid.NewGuid().ToString("N");
            content = EncryptPayload(content, timestampForEncryption, nonceForEncryption);
        }

        if (_credentials is not null)
        {
            ApplyAuthenticationHeaders(request, absoluteUri.AbsolutePath, content, timestampForEncryption, nonceForEncryption);
        }

        // GET gets no content, but its signature was still computed over the empty string.
        if (method != HttpMethod.Get)
        {
            request.Content = new StringContent(content, Encoding.UTF8, "application/json");
        }

        return request;
    }

    /// <summary>
    /// Renews the session with double-checked locking: the check outside the lock avoids waiting
    /// while the session is fresh, and the check inside lets callers queued behind a renewal reuse
    /// it instead of initializing again.
    /// </summary>
    private async Task EnsureSessionIfNeededAsync(CancellationToken cancellationToken)
    {
        // With an AppSecret configured or auto-initialization off, no session is managed here.
        if (!ShouldUseSessionCredentials())
        {
            return;
        }

        if (!IsSessionExpiring())
        {
            return;
        }

        await _sessionLock.WaitAsync(cancellationToken);
        try
        {
            if (IsSessionExpiring())
            {
                await InitializeSessionAsync(cancellationToken);
            }
        }
        finally
        {
            _sessionLock.Release();
        }
    }

    private bool ShouldUseSessionCredentials()
    {
        return _credentials is not null
               && _credentials.AutoInitializeSession
               && string.IsNullOrWhiteSpace(_credentials.AppSecret);
    }

    /// <summary>
    /// A missing token, secret or expiry counts as expiring. Otherwise renewal starts two minutes
    /// early: with expiry at 10:01 and now 10:00, 10:01 &lt;= 10:02, so it renews.
    /// </summary>
    private bool IsSessionExpiring()
    {
        if (string.IsNullOrWhiteSpace(_clientToken) || string.IsNullOrWhiteSpace(_sessionSecret) || !_sessionExpiresAt.HasValue)
        {
            return true;
        }

        return _sessionExpiresAt.Value <= DateTimeOffset.Now.AddMinutes(2);
    }

    /// <summary>
    /// Signs the newline-joined AppCode, timestamp, nonce, upper-case method, path and payload with
    /// HMAC-SHA256. The path has no host or query, and the payload is the body as sent, in
    /// encrypted form when encryption is on.
    /// </summary>
    private void ApplyAuthenticationHeaders(
        HttpRequestMessage request,
        string requestPath,
        string payload,
        string? timestamp = null,
        string? nonce = null)
    {
        EnsureRequestCredentials();
        // AppSecret wins when set and sends no token; otherwise the session secret signs and
        // X-Client-Token is added.
        var credential = ResolveRequestCredential();
        // Timestamp is in Unix seconds; both values are generated here only when encryption did
        // not already supply them.
        timestamp ??= DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        nonce ??= Guid.NewGuid().ToString("N");
        var content = string.Join("\n", new[]
        {
            _credentials!.AppCode,
            timestamp,
            nonce,
            request.Method.Method.ToUpperInvariant(),
            requestPath,
            payload
        });
        var signature = ComputeHmacSha256Hex(credential.Credential, content);

        // Adds the header values without header format validation.
        request.Headers.TryAddWithoutValidation("X-Client-App-Code", _credentials.AppCode);
        if (credential.Token is not null)
        {
            request.Headers.TryAddWithoutValidation("X-Client-Token", credential.Token);
        }
        request.Headers.TryAddWithoutValidation("X-Client-Timestamp", timestamp);
        request.Headers.TryAddWithoutValidation("X-Client-Nonce", nonce);
        request.Headers.TryAddWithoutValidation("X-Client-Signature", signature);
    }

    private void ApplyCreateOrderDefaults(CreateOrderRequest request)
    {
        if (_credentials is null)
        {
            return;
        }

        // ProductCode is replaced when blank or whitespace, while the other fields are filled only
        // when null.
        if (string.IsNullOrWhiteSpace(request.ProductCode))
        {
            request.ProductCode = _credentials.ProductCode;
        }

        request.SourceChannelCode ??= _credentials.ChannelCode;
        request.DeviceId ??= _credentials.DeviceId;
        request.MachineCode ??= _credentials.MachineCode;
    }

    private void ApplyTelemetryDefaults(ClientTelemetryEventRequest request)
    {
        if (_credentials is null)
        {
            return;
        }

        request.ProductCode ??= _credentials.ProductCode;
        request.ChannelCode ??= _credentials.ChannelCode;
        request.InstallId ??= _credentials.InstallId;
        request.DeviceId ??= _credentials.DeviceId;
        request.MachineCode ??= _credentials.MachineCode;
        request.ClientVersion ??= _credentials.ClientVersion;
    }

    /// <summary>
    /// Session initialization needs AppCode and ProductCode; AppSecret is not required here.
    /// </summary>
    private void EnsureBaseCredentials()
    {
        if (string.IsNullOrWhiteSpace(_credentials?.AppCode))
        {
            throw new InvalidOperationException("客户端配置不完整，缺少 AppCode。");
        }

        if (string.IsNullOrWhiteSpace(_credentials.ProductCode))
        {
            throw new InvalidOperationException("客户端会话初始化配置不完整，缺少 ProductCode。");
        }
    }

    /// <summary>
    /// Signing needs AppCode plus either an AppSecret or both the session token and secret; checked
    /// before each signature and each encryption.
    /// </summary>
    private void EnsureRequestCredentials()
    {
        if (string.IsNullOrWhiteSpace(_credentials?.AppCode))
        {
            throw new InvalidOperationException("客户端鉴权配置不完整，缺少 AppCode。");
        }

        if (string.IsNullOrWhiteSpace(_credentials.AppSecret) &&
            (string.IsNullOrWhiteSpace(_clientToken) || string.IsNullOrWhiteSpace(_sessionSecret)))
        {
            throw new InvalidOperationException("客户端鉴权配置不完整，缺少 AppSecret 或短期会话凭证。");
        }
    }

    private (string Credential, string? Token) ResolveRequestCredential()
    {
        if (!string.IsNullOrWhiteSpace(_credentials?.AppSecret))
        {
            return (_credentials.AppSecret, null);
        }

        // Non-null here because EnsureRequestCredentials has already required the session values
        // when AppSecret is blank.
        return (_sessionSecret!, _clientToken);
    }

    /// <summary>
    /// The key is the SHA-256 of secret, AppCode, nonce and timestamp, which gives the 32 bytes
    /// AES-256 needs and a distinct key per request. The AAD joins version, algorithm, AppCode,
    /// timestamp and nonce, with timestamp and nonce in the reverse order of the key material, so
    /// the server must rebuild both in these exact orders.
    /// </summary>
    private string EncryptPayload(string plainText, string timestamp, string nonce)
    {
        EnsureRequestCredentials();
        var credential = ResolveRequestCredential();
        var key = DeriveEncryptionKey(credential.Credential, _credentials!.AppCode, nonce, timestamp);
        var additionalAuthenticatedData = BuildAdditionalAuthenticatedData(_credentials.AppCode, nonce, timestamp);
        // A fresh random 12-byte IV for each call; GCM ciphertext has the same length as the
        // plaintext, hence the equal-size buffer.
        var iv = RandomNumberGenerator.GetBytes(12);
        var plainBytes = Encoding.UTF8.GetBytes(plainText);
        var cipherBytes = new byte[plainBytes.Length];
        var tag = new byte[AesGcmTagSize];

        using var aesGcm = new AesGcm(key, AesGcmTagSize);
        aesGcm.Encrypt(iv, plainBytes, cipherBytes, tag, additionalAuthenticatedData);

        // The Unix-seconds timestamp string is parsed back to a number, and the binary fields are
        // Base64-encoded.
        var envelope = new EncryptedRequestEnvelope
        {
            Version = EnvelopeVersion,
            Algorithm = EnvelopeAlgorithm,
            Nonce = nonce,
            Timestamp = long.Parse(timestamp),
            Iv = Convert.ToBase64String(iv),
            CipherText = Convert.ToBase64String(cipherBytes),
            Tag = Convert.ToBase64String(tag)
        };

        return JsonSerializer.Serialize(envelope, JsonOptions);
    }

    /// <summary>
    /// Absolute URIs pass through unchanged; relative ones resolve against BaseAddress by standard
    /// URI rules, so a base path without a trailing slash loses its last segment.
    /// </summary>
    private Uri BuildAbsoluteUri(string uri)
    {
        if (Uri.TryCreate(uri, UriKind.Absolute, out var absoluteUri))
        {
            return absoluteUri;
        }

        if (_httpClient.BaseAddress is null)
        {
            throw new InvalidOperationException("HttpClient 必须设置 BaseAddress，或传入绝对请求地址。");
        }

        return new Uri(_httpClient.BaseAddress, uri);
    }

    /// <summary>
    /// Convert.ToHexString yields upper-case hex, so the 32-byte HMAC becomes 64 characters.
    /// </summary>
    private static string ComputeHmacSha256Hex(string secret, string content)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        var bytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(content));
        return Convert.ToHexString(bytes);
    }

    private static byte[] DeriveEncryptionKey(string secret, string appCode, string nonce, string timestamp)
    {
        var material = string.Join('\n', secret, appCode, nonce, timestamp);
        return SHA256.HashData(Encoding.UTF8.GetBytes(material));
    }

    private static byte[] BuildAdditionalAuthenticatedData(string appCode, string nonce, string timestamp)
    {
        var material = string.Join('\n', EnvelopeVersion, EnvelopeAlgorithm, appCode, timestamp, nonce);
        return Encoding.UTF8.GetBytes(material);
    }

    /// <summary>
    /// Every response is parsed as an ApiResponse envelope first, whatever its status, so an error
    /// body that is not JSON surfaces as the non-standard-JSON error rather than as a status
    /// message.
    /// </summary>
    private static async Task<TResponse> ReadResponseAsync<TResponse>(
        HttpResponseMessage response,
        string requestPath,
        CancellationToken cancellationToken)
    {
        ApiResponse<TResponse>? apiResponse;
        try
        {
            apiResponse = await response.Content.ReadFromJsonAsync<ApiResponse<TResponse>>(JsonOptions, cancellationToken);
        }
        catch (JsonException ex)
        {
            throw new ApiException("服务端返回非标准 JSON 响应。", null, (int)response.StatusCode, requestPath, ex);
        }

        if (apiResponse is null)
        {
            throw new ApiException("服务端返回空响应。", null, (int)response.StatusCode, requestPath);
        }

        // Either a non-success HTTP status or Success false fails the call; the server's Message
        // is used when present, otherwise a message naming the numeric status, such as 502.
        if (!response.IsSuccessStatusCode || !apiResponse.Success)
        {
            throw new ApiException(
                string.IsNullOrWhiteSpace(apiResponse.Message)
                    ? $"调用失败，HTTP 状态码: {(int)response.StatusCode}"
                    : apiResponse.Message,
                apiResponse.Code,
                (int)response.StatusCode,
                requestPath);
        }

        // A successful envelope with null Data still fails, so callers never receive null.
        if (apiResponse.Data is null)
        {
            throw new ApiException("服务端返回的数据为空。", apiResponse.Code, (int)response.StatusCode, requestPath);
        }

        return apiResponse.Data;
    }
}
