namespace VCRedistFix.Services;

public sealed class SupportConversationMessageReceivedEventArgs : EventArgs
{
    public SupportConversationMessageReceivedEventArgs(SupportConversationMessageDto message)
    {
        Message = message;
    }

    public SupportConversationMessageDto Message { get; }
}
