namespace VCRedistFix.Services;

/// <summary>
/// The marketing or download channel this copy came from.
/// </summary>
public interface IChannelAttributionService
{
    /// <summary>
    /// Null when no channel is known.
    /// </summary>
    string? GetChannelCode();
}
