/*
 * Holds one support-ticket history message as JSON maps it through System.Text.Json, with each
 * property bound to a snake_case key; attachments nest as an object holding a file list.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace VCRedistFix.Services
{
    /// <summary>
    /// 支持工单历史消息。
    /// </summary>
    public sealed class SupportConversationMessageDto
    {
        [JsonPropertyName("id")]
        public long Id { get; init; }

        [JsonPropertyName("conversation_id")]
        public long ConversationId { get; init; }

        [JsonPropertyName("sender_type")]
        public string SenderType { get; init; }

        /// <summary>
        /// Nullable, so a message without a sender id reads as null, not zero.
        /// </summary>
        [JsonPropertyName("sender_id")]
        public long? SenderId { get; init; }

        [JsonPropertyName("sender_name")]
        public string SenderName { get; init; }

        /// <summary>
        /// Stays "text" when the JSON omits message_type.
        /// </summary>
        [JsonPropertyName("message_type")]
        public string MessageType { get; init; } = "text";

        [JsonPropertyName("title")]
        public string? Title { get; init; }

        /// <summary>
        /// An omitted content key leaves an empty string, not null.
        /// </summary>
        [JsonPropertyName("content")]
        public string Content { get; init; } = string.Empty;

        [JsonPropertyName("attachment_json")]
        public SupportAttachmentJsonDto? AttachmentJson { get; init; }

        [JsonPropertyName("is_internal")]
        public bool IsInternal { get; init; }

        [JsonPropertyName("created_at")]
        public DateTimeOffset? CreatedAt { get; init; }
    }

    /// <summary>
    /// 支持工单附件 JSON（包含 files 列表）。
    /// </summary>
    public sealed class SupportAttachmentJsonDto
    {
        /// <summary>
        /// An absent files key leaves an empty, non-null list.
        /// </summary>
        [JsonPropertyName("files")]
        public List<SupportAttachmentFileDto> Files { get; init; } = [];
    }
}
