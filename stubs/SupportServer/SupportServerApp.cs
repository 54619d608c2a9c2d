// Stand-in for the maker's support service (online chat and tickets), which cannot be had here. It serves the
// calls of the app's SupportService under api/support and keeps everything in memory, keyed by the client's
// device id (X-Device-Id header): conversations with text and image messages (new ones also pushed over a
// WebSocket at conversations/{id}/ws), tickets with paging and messages, and image uploads served back at
// absolute URLs on this server's own address. Client messages have sender_type "client", replies "agent".
// Replies come only through api/support/agent/..., which tests and people call; nothing answers by itself.
// Errors answer {message, request_id}; every answer carries X-Request-Id.
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Mvc;

namespace SupportServer;

public static class SupportServerApp
{
    private const long MaxImageBytes = 5L * 1024 * 1024;
    private const string DeviceIdHeader = "X-Device-Id";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(options =>
            options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var app = builder.Build();
        app.UseWebSockets();
        app.Use(async (context, next) =>
        {
            context.Response.Headers["X-Request-Id"] = context.TraceIdentifier;
            await next();
        });

        var gate = new object();
        var conversations = new Dictionary<long, Conversation>();
        var tickets = new Dictionary<long, Ticket>();
        var uploads = new Dictionary<string, (byte[] Bytes, string ContentType)>();
        var sockets = new Dictionary<long, List<WebSocket>>();
        var pushGate = new SemaphoreSlim(1, 1);
        long lastId = 0;

        IResult Fail(HttpContext context, int status, string message) =>
            Results.Json(new { message, request_id = context.TraceIdentifier }, JsonOptions, statusCode: status);

        string? DeviceOf(HttpContext context) =>
            context.Request.Headers[DeviceIdHeader].ToString() is { Length: > 0 } deviceId ? deviceId : null;

        // A conversation or ticket is seen only by the device that opened it; callers hold the gate.
        Conversation? OwnConversation(HttpContext context, long id) =>
            conversations.TryGetValue(id, out var conversation) && conversation.DeviceId == DeviceOf(context) ? conversation : null;

        Ticket? OwnTicket(HttpContext context, long id) =>
            tickets.TryGetValue(id, out var ticket) && ticket.DeviceId == DeviceOf(context) ? ticket : null;

        // Sends a new conversation message to every socket open on that conversation.
        async Task PushAsync(long conversationId, Message message)
        {
            List<WebSocket> targets;
            lock (gate)
            {
                targets = sockets.TryGetValue(conversationId, out var open) ? [.. open] : [];
            }

            var frame = JsonSerializer.SerializeToUtf8Bytes(message, JsonOptions);
            await pushGate.WaitAsync();
            try
            {
                foreach (var socket in targets.Where(socket => socket.State == WebSocketState.Open))
                {
                    try
                    {
                        await socket.SendAsync(frame, WebSocketMessageType.Text, true, CancellationToken.None);
                    }
                    catch (WebSocketException)
                    {
                    }
                }
            }
            finally
            {
                pushGate.Release();
            }
        }

        var api = app.MapGroup("api/support");

        api.MapPost("conversations", (HttpContext context, ConversationRequest body) =>
        {
            if (DeviceOf(context) is not { } deviceId)
            {
                return Fail(context, 401, "缺少设备标识");
            }

            lock (gate)
            {
                var conversation = conversations.Values.FirstOrDefault(item => item.DeviceId == deviceId && item.Status == "open");
                if (conversation is null)
                {
                    conversation = new Conversation
                    {
                        Id = ++lastId,
                        DeviceId = deviceId,
                        Title = string.IsNullOrWhiteSpace(body.Title) ? "在线客服" : body.Title,
                        CreatedAt = DateTimeOffset.UtcNow
                    };
                    conversations[conversation.Id] = conversation;
                    if (!string.IsNullOrWhiteSpace(body.InitialMessage))
                    {
                        conversation.Messages.Add(new Message
                        {
                            Id = ++lastId,
                            ConversationId = conversation.Id,
                            SenderType = "client",
                            Content = body.InitialMessage,
                            CreatedAt = DateTimeOffset.UtcNow
                        });
                    }
                }

                return Results.Json(conversation, JsonOptions);
            }
        });

        api.MapGet("conversations/{id:long}/messages", (HttpContext context, long id) =>
        {
            lock (gate)
            {
                return OwnConversation(context, id) is { } conversation
                    ? Results.Json(conversation.Messages.ToList(), JsonOptions)
                    : Fail(context, 404, "会话不存在");
            }
        });

        api.MapPost("conversations/{id:long}/messages", async (HttpContext context, long id, MessageRequest body) =>
        {
            var messageType = string.IsNullOrWhiteSpace(body.MessageType) ? "text" : body.MessageType;
            var files = body.AttachmentJson?.Files ?? [];
            if (messageType == "text" && string.IsNullOrWhiteSpace(body.Content)
                || messageType == "image" && files.Count == 0
                || messageType is not ("text" or "image"))
            {
                return Fail(context, 400, "消息内容不能为空");
            }

            Message message;
            lock (gate)
            {
                if (OwnConversation(context, id) is not { } conversation)
                {
                    return Fail(context, 404, "会话不存在");
                }

                message = new Message
                {
                    Id = ++lastId,
                    ConversationId = id,
                    SenderType = "client",
                    MessageType = messageType,
                    Content = body.Content ?? string.Empty,
                    AttachmentJson = files.Count > 0 ? new AttachmentJson { Files = files } : null,
                    CreatedAt = DateTimeOffset.UtcNow
                };
                conversation.Messages.Add(message);
            }

            await PushAsync(id, message);
            return Results.Json(message, JsonOptions);
        });

        api.MapGet("conversations/{id:long}/ws", async (HttpContext context, long id) =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                return Fail(context, 400, "需要 WebSocket 连接");
            }

            lock (gate)
            {
                if (OwnConversation(context, id) is null)
                {
                    return Fail(context, 404, "会话不存在");
                }
            }

            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            lock (gate)
            {
                if (!sockets.TryGetValue(id, out var open))
                {
                    sockets[id] = open = [];
                }

                open.Add(socket);
            }

            // The client sends nothing; this only waits for it to close, or for the server to stop.
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, app.Lifetime.ApplicationStopping);
            try
            {
                var buffer = new byte[1024];
                while (socket.State == WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(buffer, stop.Token);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    }
                }
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
            {
            }
            finally
            {
                lock (gate)
                {
                    sockets[id].Remove(socket);
                }
            }

            return Results.Empty;
        });

        api.MapPost("attachments", async (HttpContext context) =>
        {
            if (DeviceOf(context) is null)
            {
                return Fail(context, 401, "缺少设备标识");
            }

            var form = await context.Request.ReadFormAsync();
            var file = form.Files["file"];
            if (file is null)
            {
                return Fail(context, 400, "缺少上传文件");
            }

            if (!file.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            {
                return Fail(context, 400, "仅支持图片文件");
            }

            if (file.Length == 0 || file.Length > MaxImageBytes)
            {
                return Fail(context, 400, file.Length == 0 ? "图片不能为空" : "单张不能超过 5MB");
            }

            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            var extension = new string(Path.GetExtension(file.FileName).Where(char.IsAsciiLetterOrDigit).ToArray()).ToLowerInvariant();
            var key = Guid.NewGuid().ToString("N") + (extension.Length > 0 ? "." + extension : string.Empty);
            lock (gate)
            {
                uploads[key] = (buffer.ToArray(), file.ContentType);
            }

            return Results.Json(new AttachmentFile
            {
                Name = file.FileName,
                Url = $"{context.Request.Scheme}://{context.Request.Host}/api/support/attachments/{key}",
                FileType = file.ContentType,
                FileSize = file.Length
            }, JsonOptions);
        });

        // Uploaded files are served without the device header, as the app fetches them with a bare HttpClient.
        api.MapGet("attachments/{key}", (HttpContext context, string key) =>
        {
            lock (gate)
            {
                return uploads.TryGetValue(key, out var upload)
                    ? Results.File(upload.Bytes, upload.ContentType)
                    : Fail(context, 404, "附件不存在");
            }
        });

        api.MapGet("tickets", (HttpContext context, int? page, [FromQuery(Name = "page_size")] int? pageSize) =>
        {
            var pageNumber = page ?? 1;
            var size = pageSize ?? 20;
            var deviceId = DeviceOf(context);
            lock (gate)
            {
                var own = tickets.Values
                    .Where(ticket => ticket.DeviceId == deviceId)
                    .OrderByDescending(ticket => ticket.UpdatedAt)
                    .ThenByDescending(ticket => ticket.Id)
                    .ToList();
                return Results.Json(new
                {
                    items = own.Skip((pageNumber - 1) * size).Take(size).ToList(),
                    total = own.Count
                }, JsonOptions);
            }
        });

        api.MapGet("tickets/{id:long}", (HttpContext context, long id) =>
        {
            lock (gate)
            {
                return OwnTicket(context, id) is { } ticket
                    ? Results.Json(ticket, JsonOptions)
                    : Fail(context, 404, "工单不存在");
            }
        });

        api.MapPost("tickets", (HttpContext context, TicketRequest body) =>
        {
            if (DeviceOf(context) is not { } deviceId)
            {
                return Fail(context, 401, "缺少设备标识");
            }

            if (string.IsNullOrWhiteSpace(body.Title) || string.IsNullOrWhiteSpace(body.Content))
            {
                return Fail(context, 400, "工单标题和问题描述不能为空");
            }

            lock (gate)
            {
                var now = DateTimeOffset.UtcNow;
                var ticket = new Ticket
                {
                    Id = ++lastId,
                    DeviceId = deviceId,
                    TicketType = string.IsNullOrWhiteSpace(body.TicketType) ? "bug" : body.TicketType,
                    Title = body.Title,
                    Content = body.Content,
                    CreatedAt = now,
                    UpdatedAt = now
                };
                ticket.TicketNo = $"T{now:yyyyMMdd}{ticket.Id:D4}";
                // The description is also the ticket's first client message, so it stays the "submission"
                // when images follow as another message.
                ticket.Messages.Add(new Message
                {
                    Id = ++lastId,
                    TicketId = ticket.Id,
                    SenderType = "client",
                    Content = body.Content,
                    CreatedAt = now
                });
                tickets[ticket.Id] = ticket;
                return Results.Json(ticket, JsonOptions);
            }
        });

        api.MapPost("tickets/{id:long}/messages", (HttpContext context, long id, MessageRequest body) =>
        {
            var files = body.AttachmentJson?.Files ?? [];
            if (string.IsNullOrWhiteSpace(body.Content) && files.Count == 0)
            {
                return Fail(context, 400, "回复内容不能为空");
            }

            lock (gate)
            {
                if (OwnTicket(context, id) is not { } ticket)
                {
                    return Fail(context, 404, "工单不存在");
                }

                var message = AddTicketMessage(ticket, ++lastId, "client", null, null, body.MessageType, body.Content, files);
                if (ticket.Status != "closed")
                {
                    ticket.Status = "pending";
                }

                return Results.Json(message, JsonOptions);
            }
        });

        // The support side: an agent answers a conversation or a ticket. Only tests and people call these.
        var agent = api.MapGroup("agent");

        agent.MapPost("conversations/{id:long}/messages", async (HttpContext context, long id, AgentMessageRequest body) =>
        {
            var files = body.AttachmentJson?.Files ?? [];
            if (string.IsNullOrWhiteSpace(body.Content) && files.Count == 0)
            {
                return Fail(context, 400, "回复内容不能为空");
            }

            Message message;
            lock (gate)
            {
                if (!conversations.TryGetValue(id, out var conversation))
                {
                    return Fail(context, 404, "会话不存在");
                }

                message = new Message
                {
                    Id = ++lastId,
                    ConversationId = id,
                    SenderType = "agent",
                    SenderName = body.SenderName,
                    MessageType = files.Count > 0 ? "image" : "text",
                    Content = body.Content ?? string.Empty,
                    AttachmentJson = files.Count > 0 ? new AttachmentJson { Files = files } : null,
                    CreatedAt = DateTimeOffset.UtcNow
                };
                conversation.Messages.Add(message);
            }

            await PushAsync(id, message);
            return Results.Json(message, JsonOptions);
        });

        // A reply sets the status (default "replied"); a status alone, without content, only changes the status.
        agent.MapPost("tickets/{id:long}/messages", (HttpContext context, long id, AgentMessageRequest body) =>
        {
            var files = body.AttachmentJson?.Files ?? [];
            var hasReply = !string.IsNullOrWhiteSpace(body.Content) || files.Count > 0;
            if (!hasReply && string.IsNullOrWhiteSpace(body.Status))
            {
                return Fail(context, 400, "回复内容不能为空");
            }

            lock (gate)
            {
                if (!tickets.TryGetValue(id, out var ticket))
                {
                    return Fail(context, 404, "工单不存在");
                }

                ticket.Status = string.IsNullOrWhiteSpace(body.Status) ? "replied" : body.Status;
                ticket.UpdatedAt = DateTimeOffset.UtcNow;
                if (!hasReply)
                {
                    return Results.Json(ticket, JsonOptions);
                }

                var message = AddTicketMessage(ticket, ++lastId, "agent", body.SenderName, body.Title, null, body.Content, files);
                return Results.Json(message, JsonOptions);
            }
        });

        return app;
    }

    private static Message AddTicketMessage(
        Ticket ticket,
        long id,
        string senderType,
        string? senderName,
        string? title,
        string? messageType,
        string? content,
        List<AttachmentFile> files)
    {
        var message = new Message
        {
            Id = id,
            TicketId = ticket.Id,
            SenderType = senderType,
            SenderName = senderName,
            MessageType = string.IsNullOrWhiteSpace(messageType) ? (files.Count > 0 ? "image" : "text") : messageType,
            Title = title,
            Content = content ?? string.Empty,
            AttachmentJson = files.Count > 0 ? new AttachmentJson { Files = files } : null,
            CreatedAt = DateTimeOffset.UtcNow
        };
        ticket.Messages.Add(message);
        ticket.UpdatedAt = message.CreatedAt;
        return message;
    }

    private sealed record ConversationRequest(string? Title, string? InitialMessage);

    private sealed record MessageRequest(string? MessageType, string? Content, AttachmentJson? AttachmentJson);

    private sealed record TicketRequest(string? TicketType, string? Title, string? Content);

    private sealed record AgentMessageRequest(
        string? Content,
        string? Title,
        string? SenderName,
        string? Status,
        AttachmentJson? AttachmentJson);

    private sealed class Conversation
    {
        public long Id { get; init; }

        [JsonIgnore]
        public string DeviceId { get; init; } = string.Empty;

        public string Title { get; init; } = string.Empty;

        public string Status { get; set; } = "open";

        public DateTimeOffset CreatedAt { get; init; }

        [JsonIgnore]
        public List<Message> Messages { get; } = [];
    }

    private sealed class Ticket
    {
        public long Id { get; init; }

        [JsonIgnore]
        public string DeviceId { get; init; } = string.Empty;

        public string TicketNo { get; set; } = string.Empty;

        public string TicketType { get; init; } = "bug";

        public string Title { get; init; } = string.Empty;

        public string Content { get; init; } = string.Empty;

        public string Status { get; set; } = "open";

        public DateTimeOffset CreatedAt { get; init; }

        public DateTimeOffset UpdatedAt { get; set; }

        public List<Message> Messages { get; } = [];
    }

    private sealed class Message
    {
        public long Id { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public long ConversationId { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public long TicketId { get; init; }

        public string SenderType { get; init; } = "client";

        public string? SenderName { get; init; }

        public string MessageType { get; init; } = "text";

        public string? Title { get; init; }

        public string Content { get; init; } = string.Empty;

        public AttachmentJson? AttachmentJson { get; init; }

        public bool IsInternal { get; init; }

        public DateTimeOffset CreatedAt { get; init; }
    }

    private sealed class AttachmentJson
    {
        public List<AttachmentFile> Files { get; init; } = [];
    }

    private sealed class AttachmentFile
    {
        public string Name { get; init; } = string.Empty;

        public string Url { get; init; } = string.Empty;

        public string FileType { get; init; } = string.Empty;

        public long FileSize { get; init; }
    }
}
