using System.Text.Json.Serialization;

namespace VCRedistFix.Services;

/// <summary>
/// 支持附件文件（上传结果，也随消息的 attachment_json.files 发回服务端）。
/// </summary>
public sealed class SupportAttachmentFileDto
{
    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Absolute URL the file can be fetched from without credentials.
    /// </summary>
    [JsonPropertyName("url")]
    public string Url { get; init; } = string.Empty;

    /// <summary>
    /// MIME type such as "image/png"; empty, never null, when the reply omits it.
    /// </summary>
    [JsonPropertyName("file_type")]
    public string FileType { get; init; } = string.Empty;

    [JsonPropertyName("file_size")]
    public long FileSize { get; init; }
}
