namespace VCRedistFix.Services;

/// <summary>
/// 在线客服会话：历史消息、发送文字和图片，以及推送新消息的 WebSocket。
/// </summary>
public interface ISupportConversationService
{
    /// <summary>
    /// Disconnected until ConnectWebSocketAsync is called.
    /// </summary>
    SupportConversationConnectionState ConnectionState { get; }

    /// <summary>
    /// Raised on every state change, on any thread.
    /// </summary>
    event EventHandler<SupportConversationConnectionStateChangedEventArgs>? ConnectionStateChanged;

    /// <summary>
    /// Raised for each message the server pushes over the socket, on any thread.
    /// </summary>
    event EventHandler<SupportConversationMessageReceivedEventArgs>? MessageReceived;

    event EventHandler<SupportConversationErrorEventArgs>? ErrorReceived;

    /// <summary>
    /// This client's open conversation, created when there is none. initialMessage, when given,
    /// becomes the first message of a newly created conversation.
    /// </summary>
    Task<SupportConversationDto> CreateOrReuseConversationAsync(string title, string? initialMessage, CancellationToken cancellationToken);

    /// <summary>
    /// Opens the push socket. A call while the socket is open or being reopened does nothing.
    /// </summary>
    Task ConnectWebSocketAsync(long conversationId, bool autoReconnect, CancellationToken cancellationToken);

    Task<IReadOnlyList<SupportConversationMessageDto>> GetMessagesAsync(long conversationId, CancellationToken cancellationToken);

    Task<SupportConversationMessageDto> SendTextMessageAsync(long conversationId, string text, CancellationToken cancellationToken);

    Task<SupportConversationMessageDto> SendImageMessageAsync(
        long conversationId,
        IReadOnlyList<SupportAttachmentFileDto> files,
        CancellationToken cancellationToken);

    Task<SupportAttachmentFileDto> UploadImageAttachmentAsync(string filePath, CancellationToken cancellationToken);
}
