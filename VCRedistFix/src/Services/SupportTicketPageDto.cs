using System.Text.Json.Serialization;

namespace VCRedistFix.Services;

/// <summary>
/// 工单列表的一页；Total 是全部工单数。
/// </summary>
public sealed class SupportTicketPageDto
{
    [JsonPropertyName("items")]
    public List<SupportTicketDto> Items { get; init; } = [];

    [JsonPropertyName("total")]
    public int Total { get; init; }
}
