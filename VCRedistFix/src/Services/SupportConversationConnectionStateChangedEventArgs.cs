namespace VCRedistFix.Services;

public sealed class SupportConversationConnectionStateChangedEventArgs : EventArgs
{
    public SupportConversationConnectionStateChangedEventArgs(SupportConversationConnectionState state, string? message = null)
    {
        State = state;
        Message = message;
    }

    public SupportConversationConnectionState State { get; }

    /// <summary>
    /// Why the connection failed; set with Faulted.
    /// </summary>
    public string? Message { get; }
}
