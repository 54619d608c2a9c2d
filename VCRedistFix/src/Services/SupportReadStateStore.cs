using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;

namespace VCRedistFix.Services;

/// <summary>
/// 客服已读状态：每个会话最后已读的消息，每个工单已读时的快照，
/// 保存在 %LOCALAPPDATA%\DLLDoctor\support-read-state.json。
/// </summary>
public sealed class SupportReadStateStore : ISupportReadStateStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly object _gate = new();
    private readonly string _filePath;
    private readonly ReadStateFile _state;

    public SupportReadStateStore()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DLLDoctor",
            "support-read-state.json"))
    {
    }

    public SupportReadStateStore(string filePath)
    {
        _filePath = filePath;
        _state = Load(filePath);
    }

    public long GetLastReadChatMessageId(long conversationId)
    {
        lock (_gate)
        {
            return _state.Chat.TryGetValue(conversationId, out var mark) ? mark.MessageId : 0;
        }
    }

    public void MarkChatRead(long conversationId, long messageId, DateTimeOffset? createdAt)
    {
        lock (_gate)
        {
            if (_state.Chat.TryGetValue(conversationId, out var mark) && mark.MessageId >= messageId)
            {
                return;
            }

            _state.Chat[conversationId] = new ChatReadMark { MessageId = messageId, CreatedAt = createdAt };
            Save();
        }
    }

    public string? GetTicketReadSnapshot(long ticketId)
    {
        lock (_gate)
        {
            return _state.Tickets.TryGetValue(ticketId, out var snapshot) ? snapshot : null;
        }
    }

    public void MarkTicketRead(long ticketId, string snapshot)
    {
        MarkTicketsRead([new SupportTicketReadMarker(ticketId, snapshot)]);
    }

    public void MarkTicketsRead(IEnumerable<SupportTicketReadMarker> markers)
    {
        lock (_gate)
        {
            var changed = false;
            foreach (var marker in markers)
            {
                if (_state.Tickets.TryGetValue(marker.TicketId, out var known) && known == marker.Snapshot)
                {
                    continue;
                }

                _state.Tickets[marker.TicketId] = marker.Snapshot;
                changed = true;
            }

            if (changed)
            {
                Save();
            }
        }
    }

    private static ReadStateFile Load(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                return JsonSerializer.Deserialize<ReadStateFile>(File.ReadAllText(filePath), JsonOptions) ?? new ReadStateFile();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Warning(ex, "Support read state could not be read from {Path}", filePath);
        }

        return new ReadStateFile();
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            File.WriteAllText(_filePath, JsonSerializer.Serialize(_state, JsonOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "Support read state could not be saved to {Path}", _filePath);
        }
    }

    private sealed class ReadStateFile
    {
        [JsonPropertyName("chat")]
        public Dictionary<long, ChatReadMark> Chat { get; init; } = [];

        [JsonPropertyName("tickets")]
        public Dictionary<long, string> Tickets { get; init; } = [];
    }

    private sealed class ChatReadMark
    {
        [JsonPropertyName("message_id")]
        public long MessageId { get; init; }

        [JsonPropertyName("created_at")]
        public DateTimeOffset? CreatedAt { get; init; }
    }
}
