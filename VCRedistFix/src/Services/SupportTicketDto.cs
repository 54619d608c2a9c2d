using System.Text.Json.Serialization;

namespace VCRedistFix.Services;

/// <summary>
/// 支持工单。Messages is filled when one ticket is fetched, and is never null.
/// </summary>
public sealed class SupportTicketDto
{
    [JsonPropertyName("id")]
    public long Id { get; init; }

    [JsonPropertyName("ticket_id")]
    public long TicketId { get; init; }

    /// <summary>
    /// ticket_id when the reply carries one, otherwise id.
    /// </summary>
    [JsonIgnore]
    public long EffectiveTicketId => TicketId > 0 ? TicketId : Id;

    [JsonPropertyName("ticket_no")]
    public string? TicketNo { get; init; }

    [JsonPropertyName("title")]
    public string Title { get; init; } = string.Empty;

    [JsonPropertyName("content")]
    public string Content { get; init; } = string.Empty;

    [JsonPropertyName("status")]
    public string? Status { get; init; }

    [JsonPropertyName("created_at")]
    public DateTimeOffset? CreatedAt { get; init; }

    [JsonPropertyName("updated_at")]
    public DateTimeOffset? UpdatedAt { get; init; }

    [JsonPropertyName("messages")]
    public List<SupportTicketMessageDto> Messages { get; init; } = [];
}
