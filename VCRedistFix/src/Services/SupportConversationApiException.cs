namespace VCRedistFix.Services;

/// <summary>
/// A support service call the server answered with an error; used by both the chat and the ticket calls.
/// </summary>
public sealed class SupportConversationApiException : Exception
{
    public SupportConversationApiException(string message, string? requestId)
        : base(message)
    {
        RequestId = requestId;
    }

    public string? RequestId { get; }
}
