using System.Text.Json.Serialization;

namespace VCRedistFix.Services;

/// <summary>
/// 工单中的一条消息：与会话消息同样的字段，另有标题。
/// </summary>
public sealed class SupportTicketMessageDto
{
    [JsonPropertyName("id")]
    public long Id { get; init; }

    [JsonPropertyName("ticket_id")]
    public long TicketId { get; init; }

    [JsonPropertyName("sender_type")]
    public string? SenderType { get; init; }

    [JsonPropertyName("sender_name")]
    public string? SenderName { get; init; }

    [JsonPropertyName("message_type")]
    public string MessageType { get; init; } = "text";

    [JsonPropertyName("title")]
    public string? Title { get; init; }

    [JsonPropertyName("content")]
    public string Content { get; init; } = string.Empty;

    [JsonPropertyName("attachment_json")]
    public SupportAttachmentJsonDto? AttachmentJson { get; init; }

    [JsonPropertyName("is_internal")]
    public bool IsInternal { get; init; }

    [JsonPropertyName("created_at")]
    public DateTimeOffset? CreatedAt { get; init; }
}
