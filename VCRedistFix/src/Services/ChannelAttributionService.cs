namespace VCRedistFix.Services;

/// <summary>
/// Takes the channel code from the payment settings.
/// </summary>
public sealed class ChannelAttributionService : IChannelAttributionService
{
    private readonly PaymentClientSettings _settings;

    public ChannelAttributionService(PaymentClientSettings settings)
    {
        _settings = settings;
    }

    public string? GetChannelCode()
    {
        return string.IsNullOrWhiteSpace(_settings.ChannelCode) ? null : _settings.ChannelCode.Trim();
    }
}
