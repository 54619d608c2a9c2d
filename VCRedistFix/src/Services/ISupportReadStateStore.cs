namespace VCRedistFix.Services;

/// <summary>
/// What the user has already read in the support centre, kept across runs.
/// </summary>
public interface ISupportReadStateStore
{
    /// <summary>
    /// 0 for a conversation never read.
    /// </summary>
    long GetLastReadChatMessageId(long conversationId);

    /// <summary>
    /// Keeps the highest message id, so a message arriving late never moves the mark back.
    /// </summary>
    void MarkChatRead(long conversationId, long messageId, DateTimeOffset? createdAt);

    /// <summary>
    /// null for a ticket never read.
    /// </summary>
    string? GetTicketReadSnapshot(long ticketId);

    void MarkTicketRead(long ticketId, string snapshot);

    void MarkTicketsRead(IEnumerable<SupportTicketReadMarker> markers);
}
