/*
 * Builds one payment library client from the app settings, the machine's device ids and the
 * channel code, then forwards order and licence calls to it unchanged. The HttpClient created here
 * is owned by this wrapper and shared with the library client for its whole life.
 */
using System.Net.Http;
using PaymentClient.CSharp;
using PaymentService.Contracts.Licenses;
using PaymentService.Contracts.Payments;

namespace VCRedistFix.Services;

/// <summary>
/// The app's payment client: the payment client library set up from the app settings, the device
/// ids and the channel code. Disposing it releases its HttpClient.
/// </summary>
public sealed class PaymentServiceClient : IDisposable
{
    /// <summary>
    /// Owned here: the library client uses it, and Dispose releases it.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly PaymentClient.CSharp.PaymentServiceClient _client;

    public PaymentServiceClient(
        PaymentClientSettings settings,
        IDeviceFingerprintService deviceFingerprintService,
        IChannelAttributionService channelAttributionService)
    {
        // The base address must end in '/', or relative routes drop its last path segment.
        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(settings.BaseUrl.TrimEnd('/') + "/")
        };
        // Channel code, device id and machine code are read once here and sent with every later
        // call.
        _client = new PaymentClient.CSharp.PaymentServiceClient(_httpClient, new PaymentClientCredentials
        {
            AppCode = settings.AppCode,
            AppSecret = settings.AppSecret,
            ProductCode = settings.ProductCode,
            ChannelCode = channelAttributionService.GetChannelCode(),
            DeviceId = deviceFingerprintService.GetDeviceId(),
            MachineCode = deviceFingerprintService.GetMachineCode(),
            ClientVersion = settings.ClientVersion
        });
    }

    /// <summary>
    /// Each call passes straight through; nothing is caught, so library exceptions reach the
    /// caller.
    /// </summary>
    public Task<CreateOrderResult> CreateOrderAsync(CreateOrderRequest request, CancellationToken cancellationToken = default)
    {
        return _client.CreateOrderAsync(request, cancellationToken);
    }

    public Task<QueryOrderResult> GetOrderAsync(string orderNo, CancellationToken cancellationToken = default)
    {
        return _client.GetOrderAsync(orderNo, cancellationToken);
    }

    public Task<IssueLicenseResult> IssueLicenseAsync(IssueLicenseRequest request, CancellationToken cancellationToken = default)
    {
        return _client.IssueLicenseAsync(request, cancellationToken);
    }

    public Task<ValidateLicenseResult> ValidateLicenseAsync(ValidateLicenseRequest request, CancellationToken cancellationToken = default)
    {
        return _client.ValidateLicenseAsync(request, cancellationToken);
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }
}
