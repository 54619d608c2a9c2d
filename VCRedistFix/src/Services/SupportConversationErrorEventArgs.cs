namespace VCRedistFix.Services;

public sealed class SupportConversationErrorEventArgs : EventArgs
{
    public SupportConversationErrorEventArgs(string message)
    {
        Message = message;
    }

    public string Message { get; }
}
