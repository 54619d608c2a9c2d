using System.Text.Json.Serialization;

namespace VCRedistFix.Services;

/// <summary>
/// 在线客服会话。
/// </summary>
public sealed class SupportConversationDto
{
    [JsonPropertyName("id")]
    public long Id { get; init; }

    [JsonPropertyName("conversation_id")]
    public long ConversationId { get; init; }

    /// <summary>
    /// conversation_id when the reply carries one, otherwise id.
    /// </summary>
    [JsonIgnore]
    public long EffectiveConversationId => ConversationId > 0 ? ConversationId : Id;
}
