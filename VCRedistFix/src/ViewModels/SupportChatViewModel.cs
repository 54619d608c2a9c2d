/*
 * Runs a support chat pane. It creates or reuses a conversation, loads its history, and then keeps
 * the history current through both a WebSocket connection and a five-second polling timer. Server
 * messages from the initial load, from polling and from push events all pass through
 * AddServerMessage. That method drops internal messages and ids it has already seen, inserts the
 * rest by creation time and updates the unread counts. Text and image sends first add a pending
 * local bubble, then either replace it with the mapped server reply or mark it failed so it can be
 * retried. Remote attachment images are downloaded into a local cache keyed by a hash of their
 * URL, and every change that touches bound state is marshalled to the dispatcher through
 * OnUiAsync.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using VCRedistFix.Services;

namespace VCRedistFix.ViewModels;

public sealed partial class SupportChatViewModel : ObservableObject
{
    /// <summary>
    /// This is 5 × 1024 × 1024 = 5,242,880 bytes. ValidateImageFile compares with `&gt;`, so a file
    /// of exactly this size still passes.
    /// </summary>
    private const long MaxImageBytes = 5L * 1024 * 1024;
    /// <summary>
    /// NormalizeAttachmentUrl resolves relative attachment URLs returned by the server against this
    /// base.
    /// </summary>
    private const string SupportApiBaseUrl = "https://support.example/";
    /// <summary>
    /// All instances share this client for downloading attachment previews. The 20-second timeout
    /// makes a stalled download throw into CacheSupportImageAsync's catch, which clears the loading
    /// state.
    /// </summary>
    private static readonly HttpClient SupportImageHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(20)
    };
    /// <summary>
    /// The set is case-insensitive and its entries carry a leading dot. That matches
    /// FileInfo.Extension, and also the dotted value that IsPreviewableAttachment builds, so ".PNG"
    /// and ".png" both match.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp", ".tif", ".tiff", ".ico", ".svg", ".avif", ".heic", ".heif"
    };

    private readonly ISupportConversationService _conversationService;
    private readonly ISupportReadStateStore _readStateStore;
    private readonly SupportUnreadState _unreadState;
    /// <summary>
    /// Guards _initializationTask and the _isInitialized check in InitializeAsync, so concurrent
    /// callers share one initialization instead of each creating a conversation.
    /// </summary>
    private readonly object _initializationLock = new();
    /// <summary>
    /// Only one SyncMessagesAsync fetch-and-apply runs at a time. Without it, initialization,
    /// reconnect and timer syncs could interleave their changes to Messages and _serverMessageIds.
    /// </summary>
    private readonly SemaphoreSlim _syncGate = new(1, 1);
    /// <summary>
    /// Holds the server ids already shown. AddServerMessage skips any id in this set and
    /// ConfirmLocalMessage adds to it. Id 0 is never stored, so messages without an id are never
    /// deduplicated.
    /// </summary>
    private readonly HashSet<long> _serverMessageIds = [];
    private readonly TimeSpan _messageSyncInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Holds the in-flight initialization. InitializeCoreAsync sets it back to null when setup
    /// fails, so the next InitializeAsync call starts a fresh attempt.
    /// </summary>
    private Task? _initializationTask;
    private DispatcherTimer? _messageSyncTimer;
    private long? _conversationId;
    private bool _isInitialized;
    /// <summary>
    /// Stops timer ticks from stacking up when one refresh, including its reconnect attempt, takes
    /// longer than the five-second interval.
    /// </summary>
    private bool _isBackgroundSyncRunning;
    /// <summary>
    /// This is a snapshot of every previewable attachment, taken when the preview opens, so that
    /// Previous and Next move across all messages.
    /// </summary>
    private List<SupportAttachmentItem> _imagePreviewItems = [];
    /// <summary>
    /// The value -1 means no preview is open, which makes both CanImagePreviewPrevious and
    /// CanImagePreviewNext false.
    /// </summary>
    private int _imagePreviewIndex = -1;

    public event Action? TicketCenterRequested;

    public ObservableCollection<SupportChatMessage> Messages { get; } = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private string _messageText = string.Empty;

    [ObservableProperty]
    private string _connectionStatusText = "在线客服 · 未连接";

    [ObservableProperty]
    private string _connectionStatusKind = "Disconnected";

    [ObservableProperty]
    private bool _isInitializing;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    [NotifyCanExecuteChangedFor(nameof(AddImageCommand))]
    private bool _isSending;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLastError))]
    private string _lastErrorText = string.Empty;

    [ObservableProperty]
    private bool _imagePreviewVisible;

    [ObservableProperty]
    private string _imagePreviewPath = string.Empty;

    [ObservableProperty]
    private string _imagePreviewTitle = string.Empty;

    public SupportUnreadState UnreadState => _unreadState;
    public bool HasLastError => !string.IsNullOrWhiteSpace(LastErrorText);
    public bool CanImagePreviewPrevious => _imagePreviewIndex > 0;
    /// <summary>
    /// With three items, index 2 gives 2 &lt; 2, which is false, so Next is disabled on the last
    /// image; index -1 fails the first test.
    /// </summary>
    public bool CanImagePreviewNext => _imagePreviewIndex >= 0 && _imagePreviewIndex < _imagePreviewItems.Count - 1;

    public SupportChatViewModel(
        ISupportConversationService conversationService,
        SupportUnreadState unreadState,
        ISupportReadStateStore readStateStore)
    {
        _conversationService = conversationService;
        _unreadState = unreadState;
        _readStateStore = readStateStore;
        // The service may raise these events from any thread. Each handler therefore routes its UI
        // work through OnUiAsync.
        _conversationService.ConnectionStateChanged += OnConnectionStateChanged;
        _conversationService.MessageReceived += OnMessageReceived;
        _conversationService.ErrorReceived += OnErrorReceived;
        // Seeds the status text and kind from the service's current state, so the pane is correct
        // before any event arrives.
        ApplyConnectionState(_conversationService.ConnectionState);
    }

    /// <summary>
    /// There are three cases. After a successful setup it only restarts the timer and reconnects
    /// when needed. While setup is running it returns that same task. Otherwise it starts a new
    /// InitializeCoreAsync.
    /// </summary>
    public Task InitializeAsync()
    {
        lock (_initializationLock)
        {
            if (_isInitialized)
            {
                // StartMessageSyncTimer can be called repeatedly; it keeps a single Tick handler
                // and only starts the timer if it is stopped.
                StartMessageSyncTimer();
                return ShouldReconnectWebSocket()
                    ? EnsureWebSocketConnectedAsync(CancellationToken.None, showErrors: true)
                    : Task.CompletedTask;
            }

            // A concurrent caller awaits the running setup instead of starting a second
            // conversation request. A completed but failed task falls through and a new attempt
            // begins.
            if (_initializationTask is { IsCompleted: false })
            {
                return _initializationTask;
            }

            _initializationTask = InitializeCoreAsync(CancellationToken.None);
            return _initializationTask;
        }
    }

    /// <summary>
    /// Persists the highest server id among agent messages together with its timestamp, so later
    /// loads do not count those messages as unread. It then clears the in-memory count. With no
    /// conversation, only the in-memory count is cleared.
    /// </summary>
    public void MarkCurrentMessagesAsRead()
    {
        if (!_conversationId.HasValue)
        {
            _unreadState.MarkChatRead();
            return;
        }

        // Local pending bubbles have no MessageId and are skipped. For agent ids 12, 40 and 37,
        // message 40 is chosen.
        var latestServerMessage = Messages
            .Where(message => !message.IsFromUser && message.MessageId is > 0)
            .OrderByDescending(message => message.MessageId)
            .FirstOrDefault();
        if (latestServerMessage?.MessageId is > 0)
        {
            _readStateStore.MarkChatRead(
                _conversationId.Value,
                latestServerMessage.MessageId.Value,
                latestServerMessage.CreatedAt);
        }
        _unreadState.MarkChatRead();
    }

    [RelayCommand]
    private void OpenTickets()
    {
        TicketCenterRequested?.Invoke();
    }

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendAsync()
    {
        // The text is trimmed, so "  hi  " is sent as "hi" and input made only of spaces never
        // reaches the service.
        var text = MessageText.Trim();

        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        try
        {
            IsSending = true;
            LastErrorText = string.Empty;
            // Clearing the input before the await means a second press cannot resend the same
            // text; the pending bubble now shows it instead.
            MessageText = string.Empty;

            if (!string.IsNullOrWhiteSpace(text))
            {
                // SendTextMessageAsync records send failures on the bubble itself. Only errors
                // raised before the bubble exists, from EnsureConversationReadyAsync, reach the
                // catch below.
                await SendTextMessageAsync(text, CancellationToken.None);
            }
        }
        catch (Exception exception)
        {
            LastErrorText = "发送失败：" + GetDisplayMessage(exception);
            // Failures after the message is queued are kept on the message for retry; one before
            // it, such as a conversation that cannot be created, gives the text back to the input.
            if (string.IsNullOrEmpty(MessageText))
            {
                MessageText = text;
            }
        }
        finally
        {
            IsSending = false;
            // Re-evaluates CanExecute for both commands once IsSending is false again.
            NotifySendStateChanged();
        }
    }

    [RelayCommand(CanExecute = nameof(CanAddImage))]
    private async Task AddImageAsync()
    {
        // The "all files" filter lets any file be picked, so ValidateImageFile is what actually
        // limits the type, size and existence.
        var dialog = new OpenFileDialog
        {
            Title = "选择图片",
            Multiselect = true,
            Filter = "图片文件|*.jpg;*.jpeg;*.png;*.gif;*.webp;*.bmp;*.tif;*.tiff;*.ico;*.svg;*.avif;*.heic;*.heif|所有文件|*.*"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var selectedImages = new List<SupportAttachmentItem>();
        var invalidMessages = new List<string>();
        // Each file is checked on its own. Rejected files are collected as "name：reason" lines and
        // do not stop the valid files from being sent.
        foreach (var filePath in dialog.FileNames)
        {
            var selected = CreateSelectedImageItem(filePath);
            if (selected.IsError)
            {
                invalidMessages.Add($"{selected.FileName}：{selected.StatusText}");
                continue;
            }

            selectedImages.Add(selected);
        }

        if (invalidMessages.Count > 0)
        {
            // At most three reasons are shown in full; BuildImageValidationMessage summarises the
            // rest as a count.
            LastErrorText = BuildImageValidationMessage(invalidMessages);
        }

        if (selectedImages.Count == 0)
        {
            return;
        }

        try
        {
            IsSending = true;
            // All valid images go out together as one message. Upload and send failures are marked
            // on that message, so the catch below mainly sees conversation setup errors.
            await SendImageMessageAsync(selectedImages, CancellationToken.None);
            // When some files were rejected, their validation message stays visible even though
            // the rest were sent.
            if (invalidMessages.Count == 0)
            {
                LastErrorText = string.Empty;
            }
        }
        catch (Exception exception)
        {
            LastErrorText = "图片发送失败：" + GetDisplayMessage(exception);
        }
        finally
        {
            IsSending = false;
            NotifySendStateChanged();
        }
    }

    [RelayCommand]
    private async Task RetryMessageAsync(SupportChatMessage? message)
    {
        // This command has no CanExecute, so it ignores a retry while another send is still in
        // progress.
        if (message is null || IsSending)
        {
            return;
        }

        try
        {
            IsSending = true;
            LastErrorText = string.Empty;
            // The comparison ignores case. Any message type other than "image" is retried as a
            // text message.
            if (message.MessageType.Equals("image", StringComparison.OrdinalIgnoreCase))
            {
                await RetryImageMessageAsync(message, CancellationToken.None);
            }
            else
            {
                await RetryTextMessageAsync(message, CancellationToken.None);
            }
        }
        catch (Exception exception)
        {
            LastErrorText = "重试失败：" + GetDisplayMessage(exception);
        }
        finally
        {
            IsSending = false;
            NotifySendStateChanged();
        }
    }

    [RelayCommand]
    private void OpenImagePreview(SupportAttachmentItem? attachment)
    {
        if (attachment is null || !IsPreviewableAttachment(attachment))
        {
            return;
        }

        // The gallery is rebuilt from every message's attachments in display order, so Next can
        // move into images from other messages.
        _imagePreviewItems = Messages
            .SelectMany(message => message.Attachments)
            .Where(IsPreviewableAttachment)
            .ToList();
        // The match is by reference, so an attachment that only looks equal is not found and the
        // single-item fallback below is used.
        _imagePreviewIndex = _imagePreviewItems.FindIndex(item => ReferenceEquals(item, attachment));
        if (_imagePreviewIndex < 0)
        {
            _imagePreviewItems = [attachment];
            _imagePreviewIndex = 0;
        }

        ShowImagePreviewItem(_imagePreviewIndex);
    }

    [RelayCommand]
    private void PreviousImagePreview()
    {
        // ShowImagePreviewItem ignores indexes out of range, so Previous on the first image does
        // nothing.
        ShowImagePreviewItem(_imagePreviewIndex - 1);
    }

    [RelayCommand]
    private void NextImagePreview()
    {
        ShowImagePreviewItem(_imagePreviewIndex + 1);
    }

    [RelayCommand]
    private void CloseImagePreview()
    {
        ImagePreviewVisible = false;
        ImagePreviewPath = string.Empty;
        ImagePreviewTitle = string.Empty;
        _imagePreviewItems = [];
        // Resetting the index to -1 makes CanImagePreviewPrevious and CanImagePreviewNext false
        // until the next preview opens.
        _imagePreviewIndex = -1;
        NotifyImagePreviewStateChanged();
    }

    private bool CanSend()
    {
        // Whitespace-only input keeps Send disabled, which matches the trim-and-return check in
        // SendAsync.
        return !IsSending && !string.IsNullOrWhiteSpace(MessageText);
    }

    private bool CanAddImage()
    {
        return !IsSending;
    }

    /// <summary>
    /// The order is: show the busy state, create or reuse the conversation, reload the history from
    /// scratch, mark setup done, start the timer, then connect the WebSocket. _isInitialized is set
    /// before connecting, so EnsureWebSocketConnectedAsync treats a connect failure as a fallback
    /// to polling rather than an error.
    /// </summary>
    private async Task InitializeCoreAsync(CancellationToken cancellationToken)
    {
        try
        {
            await OnUiAsync(() =>
            {
                IsInitializing = true;
                LastErrorText = string.Empty;
            });

            try
            {
                var conversation = await _conversationService.CreateOrReuseConversationAsync("在线客服", null, cancellationToken);
                _conversationId = conversation.EffectiveConversationId;
                // clearExisting: true replaces whatever Messages held, so a repeated setup does
                // not duplicate the history.
                await SyncMessagesAsync(clearExisting: true, cancellationToken, showErrors: true);
                _isInitialized = true;
                // The DispatcherTimer is created on the UI thread, and its Tick events also run
                // there.
                await OnUiAsync(StartMessageSyncTimer);
                await EnsureWebSocketConnectedAsync(cancellationToken, showErrors: true);
            }
            catch (Exception exception)
            {
                // SyncMessagesAsync and EnsureWebSocketConnectedAsync report their own failures.
                // Exceptions arriving here therefore come mostly from creating the conversation.
                await OnUiAsync(() =>
                {
                    LastErrorText = "客服会话初始化失败：" + GetDisplayMessage(exception);
                    ApplyConnectionState(SupportConversationConnectionState.Faulted);
                });
            }
            finally
            {
                await OnUiAsync(() =>
                {
                    IsInitializing = false;
                    NotifySendStateChanged();
                });
            }
        }
        finally
        {
            // The task is only released on failure. After success the completed task stays, but
            // _isInitialized short-circuits InitializeAsync first.
            if (!_isInitialized)
            {
                lock (_initializationLock)
                {
                    _initializationTask = null;
                }
            }
        }
    }

    private async Task EnsureWebSocketConnectedAsync(CancellationToken cancellationToken, bool showErrors)
    {
        // Without a conversation there is nothing to connect to, so this defers to
        // InitializeAsync, which connects as its final step.
        if (!_conversationId.HasValue)
        {
            await InitializeAsync();
            return;
        }

        // States Connecting and Connected are left alone, so an attempt already in progress is not
        // duplicated.
        if (!ShouldReconnectWebSocket())
        {
            return;
        }

        try
        {
            await _conversationService.ConnectWebSocketAsync(_conversationId.Value, autoReconnect: true, cancellationToken);
        }
        catch (Exception exception)
        {
            // Once setup has succeeded, a failed connect is not shown as an error. The timer keeps
            // polling, so the status reads as connected and any earlier error text is cleared.
            if (_isInitialized && _conversationId.HasValue)
            {
                await OnUiAsync(ApplyPollingFallbackState);
                return;
            }

            if (!showErrors)
            {
                return;
            }

            await OnUiAsync(() =>
            {
                LastErrorText = "客服连接失败：" + GetDisplayMessage(exception);
                ApplyConnectionState(SupportConversationConnectionState.Faulted);
            });
        }
    }

    private bool ShouldReconnectWebSocket()
    {
        var state = _conversationService.ConnectionState;
        return state == SupportConversationConnectionState.Disconnected
               || state == SupportConversationConnectionState.Faulted
               || state == SupportConversationConnectionState.Reconnecting;
    }

    /// <summary>
    /// Fetches the full message list, drops internal messages and orders the rest by time, then by
    /// id, before applying them on the UI thread. With clearExisting false the list is merged, and
    /// _serverMessageIds filters out messages already shown.
    /// </summary>
    private async Task SyncMessagesAsync(bool clearExisting, CancellationToken cancellationToken, bool showErrors = true)
    {
        if (!_conversationId.HasValue)
        {
            return;
        }

        // The wait sits outside the try, so Release only runs when the gate was actually acquired.
        await _syncGate.WaitAsync(cancellationToken);

        try
        {
            try
            {
                var messages = await _conversationService.GetMessagesAsync(_conversationId.Value, cancellationToken);

                var displayMessages = messages
                    .Where(message => !message.IsInternal)
                    .OrderBy(message => message.CreatedAt ?? DateTimeOffset.MinValue)
                    .ThenBy(message => message.Id)
                    .ToList();
                await OnUiAsync(() =>
                {
                    if (clearExisting)
                    {
                        Messages.Clear();
                        // Clearing both together keeps the id set in step with the visible list;
                        // otherwise reloaded messages would be skipped as duplicates.
                        _serverMessageIds.Clear();
                    }

                    foreach (var message in displayMessages)
                    {
                        AddServerMessage(message);
                    }
                });
            }
            catch (Exception exception)
            {
                // Background callers pass false, so periodic sync failures stay silent instead of
                // replacing the visible error.
                if (!showErrors)
                {
                    return;
                }

                await OnUiAsync(() =>
                {
                    LastErrorText = "客服消息同步失败：" + GetDisplayMessage(exception);
                });
            }
        }
        finally
        {
            _syncGate.Release();
        }
    }

    /// <summary>
    /// Adds an optimistic bubble before the server call. The bubble keeps the text in RetryText so
    /// a failed send can be retried from the bubble itself.
    /// </summary>
    private async Task SendTextMessageAsync(string text, CancellationToken cancellationToken)
    {
        // This throws before the bubble is added when no conversation exists. SendAsync's catch
        // then puts the text back into the input.
        await EnsureConversationReadyAsync(cancellationToken);

        var localMessage = new SupportChatMessage
        {
            IsFromUser = true,
            SenderName = "我",
            TimeText = FormatTime(DateTimeOffset.Now),
            Text = text,
            StatusText = "发送中...",
            IsPending = true,
            MessageType = "text",
            RetryText = text,
            CreatedAt = DateTimeOffset.Now
        };

        await OnUiAsync(() => Messages.Add(localMessage));
        try
        {
            // _conversationId has a value here, because EnsureConversationReadyAsync throws
            // otherwise.
            var serverMessage = await _conversationService.SendTextMessageAsync(_conversationId!.Value, text, cancellationToken);
            await OnUiAsync(() => ConfirmLocalMessage(localMessage, serverMessage));
        }
        catch (Exception exception)
        {
            // The failure is recorded on the bubble and not rethrown, so SendAsync sees success
            // and the input stays empty.
            await OnUiAsync(() => MarkMessageFailed(localMessage, exception));
        }
    }

    private async Task SendImageMessageAsync(IReadOnlyList<SupportAttachmentItem> selectedImages, CancellationToken cancellationToken)
    {
        await EnsureConversationReadyAsync(cancellationToken);

        var localMessage = new SupportChatMessage
        {
            IsFromUser = true,
            SenderName = "我",
            TimeText = FormatTime(DateTimeOffset.Now),
            StatusText = "上传中...",
            IsPending = true,
            MessageType = "image",
            RetryImagePaths = selectedImages.Select(item => item.LocalPath).ToArray(),
            CreatedAt = DateTimeOffset.Now
        };
        // The bubble gets copies, so its attachment items and the selected items carry separate
        // status and progress values.
        foreach (var selected in selectedImages)
        {
            localMessage.Attachments.Add(CloneForChatPreview(selected));
        }

        await OnUiAsync(() =>
        {
            Messages.Add(localMessage);
            foreach (var selected in selectedImages)
            {
                MarkAttachmentUploading(selected, "上传中...");
            }
        });

        try
        {
            // Uploads run one after another. The first failure skips the remaining files and the
            // send itself, and goes straight to the catch.
            var uploadedFiles = await UploadImagesAsync(selectedImages, localMessage.Attachments, cancellationToken);

            await OnUiAsync(() =>
            {
                localMessage.StatusText = "发送中...";
                foreach (var preview in localMessage.Attachments)
                {
                    preview.IsPreviewLoading = false;
                    preview.IsUploading = false;
                    preview.Progress = 100;
                    preview.StatusText = "已上传";
                }
            });

            // The message is only sent once every upload has succeeded, and it carries the upload
            // results in the order the files were selected.
            var serverMessage = await _conversationService.SendImageMessageAsync(
                _conversationId!.Value,
                uploadedFiles,
                cancellationToken);

            await OnUiAsync(() => ConfirmLocalMessage(localMessage, serverMessage));
        }
        catch (Exception exception)
        {
            await OnUiAsync(() =>
            {
                MarkMessageFailed(localMessage, exception);
                // Besides the bubble, the selected items are also flagged as failed and removable.
                foreach (var selected in selectedImages)
                {
                    selected.IsUploading = false;
                    selected.CanRemove = true;
                    selected.IsError = true;
                    selected.StatusText = "发送失败，可重试";
                }
            });
        }
    }

    /// <summary>
    /// Reuses the failed bubble in place instead of adding a new one. Without stored text it
    /// returns without doing anything.
    /// </summary>
    private async Task RetryTextMessageAsync(SupportChatMessage message, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(message.RetryText))
        {
            return;
        }

        await EnsureConversationReadyAsync(cancellationToken);
        await OnUiAsync(() =>
        {
            message.ErrorText = string.Empty;
            message.StatusText = "发送中...";
            message.IsPending = true;
            message.CanRetry = false;
        });

        try
        {
            var serverMessage = await _conversationService.SendTextMessageAsync(_conversationId!.Value, message.RetryText, cancellationToken);
            await OnUiAsync(() => ConfirmLocalMessage(message, serverMessage));
        }
        catch (Exception exception)
        {
            await OnUiAsync(() => MarkMessageFailed(message, exception));
        }
    }

    /// <summary>
    /// Every stored path is uploaded again from disk, including files that had uploaded before the
    /// earlier failure.
    /// </summary>
    private async Task RetryImageMessageAsync(SupportChatMessage message, CancellationToken cancellationToken)
    {
        if (message.RetryImagePaths.Count == 0)
        {
            return;
        }

        await EnsureConversationReadyAsync(cancellationToken);
        await OnUiAsync(() =>
        {
            message.ErrorText = string.Empty;
            message.StatusText = "上传中...";
            message.IsPending = true;
            message.CanRetry = false;
            foreach (var preview in message.Attachments)
            {
                preview.IsPreviewLoading = true;
                preview.IsUploading = true;
                preview.Progress = 5;
                preview.PreviewLoadText = "图片上传中...";
                preview.StatusText = "上传中...";
            }
        });

        try
        {
            var uploadedFiles = new List<SupportAttachmentFileDto>();
            for (var index = 0; index < message.RetryImagePaths.Count; index++)
            {
                var imagePath = message.RetryImagePaths[index];
                // ElementAtOrDefault allows fewer preview items than paths; those uploads simply
                // show no progress.
                var preview = message.Attachments.ElementAtOrDefault(index);
                if (preview is not null)
                {
                    preview.StatusText = "上传中...";
                    preview.Progress = 20;
                }

                var uploaded = await _conversationService.UploadImageAttachmentAsync(imagePath, cancellationToken);
                uploadedFiles.Add(uploaded);

                if (preview is not null)
                {
                    preview.Progress = 100;
                    preview.IsUploading = false;
                    preview.StatusText = "已上传";
                }
            }

            await OnUiAsync(() =>
            {
                message.StatusText = "发送中...";
                foreach (var preview in message.Attachments)
                {
                    preview.IsPreviewLoading = false;
                }
            });

            var serverMessage = await _conversationService.SendImageMessageAsync(
                _conversationId!.Value,
                uploadedFiles,
                cancellationToken);
            await OnUiAsync(() => ConfirmLocalMessage(message, serverMessage));
        }
        catch (Exception exception)
        {
            await OnUiAsync(() => MarkMessageFailed(message, exception));
        }
    }

    /// <summary>
    /// Pairs selectedImages[i] with previewItems[i] by index. Each pair is set to 20% before its
    /// upload and 100% after it, and the results come back in the same order as the input.
    /// </summary>
    private async Task<IReadOnlyList<SupportAttachmentFileDto>> UploadImagesAsync(
        IReadOnlyList<SupportAttachmentItem> selectedImages,
        ObservableCollection<SupportAttachmentItem> previewItems,
        CancellationToken cancellationToken)
    {
        var uploadedFiles = new List<SupportAttachmentFileDto>();
        for (var index = 0; index < selectedImages.Count; index++)
        {
            var selected = selectedImages[index];
            var preview = previewItems.ElementAtOrDefault(index);
            await OnUiAsync(() =>
            {
                selected.StatusText = "上传中...";
                selected.Progress = 20;
                if (preview is not null)
                {
                    preview.StatusText = "上传中...";
                    preview.Progress = 20;
                }
            });
            var uploaded = await _conversationService.UploadImageAttachmentAsync(selected.LocalPath, cancellationToken);
            uploadedFiles.Add(uploaded);

            await OnUiAsync(() =>
            {
                selected.StatusText = "已上传";
                selected.Progress = 100;
                selected.IsUploading = false;
                if (preview is not null)
                {
                    preview.StatusText = "已上传";
                    preview.Progress = 100;
                    preview.IsUploading = false;
                }
            });
        }

        return uploadedFiles;
    }

    /// <summary>
    /// InitializeAsync reports its own errors instead of throwing. The second check is what turns a
    /// failed setup into an exception for the send paths.
    /// </summary>
    private async Task EnsureConversationReadyAsync(CancellationToken cancellationToken)
    {
        if (!_isInitialized || !_conversationId.HasValue)
        {
            await InitializeAsync();
        }

        cancellationToken.ThrowIfCancellationRequested();
        if (!_conversationId.HasValue)
        {
            throw new InvalidOperationException("客服会话尚未初始化。");
        }
    }

    /// <summary>
    /// Must run on the UI thread because it changes Messages; every caller goes through OnUiAsync.
    /// </summary>
    private void AddServerMessage(SupportConversationMessageDto message)
    {
        if (message.IsInternal)
        {
            return;
        }

        // Id 0 means the server gave no id. Such messages always pass this check and are never
        // recorded.
        if (message.Id != 0 && _serverMessageIds.Contains(message.Id))
        {
            return;
        }

        var mappedMessage = MapServerMessage(message);
        InsertMessageSorted(mappedMessage);

        // For an agent message, an open chat persists it as read at once. Otherwise it counts as
        // unread only if it is newer than the stored last-read id: with last-read 40, message 41
        // adds one unread while message 39 from a reload adds none.
        if (!mappedMessage.IsFromUser)
        {
            if (_unreadState.IsChatActive && _conversationId.HasValue)
            {
                _readStateStore.MarkChatRead(_conversationId.Value, message.Id, message.CreatedAt);
            }
            else if (_conversationId.HasValue && message.Id > _readStateStore.GetLastReadChatMessageId(_conversationId.Value))
            {
                _unreadState.AddChatUnread();
            }
        }

        // The id is recorded after the unread handling. The duplicate check above keeps the same
        // id from being counted twice.
        if (message.Id != 0)
        {
            _serverMessageIds.Add(message.Id);
        }
    }

    /// <summary>
    /// Replaces a pending local bubble with the server's version of the message. If polling or a
    /// push already added a message with that id, the local bubble is removed instead, leaving one
    /// copy.
    /// </summary>
    private void ConfirmLocalMessage(SupportChatMessage localMessage, SupportConversationMessageDto serverMessage)
    {
        if (serverMessage.IsInternal)
        {
            Messages.Remove(localMessage);
            return;
        }

        if (serverMessage.Id != 0)
        {
            var existing = Messages.FirstOrDefault(message => message.MessageId == serverMessage.Id);
            if (existing is not null && !ReferenceEquals(existing, localMessage))
            {
                Messages.Remove(localMessage);
                return;
            }
        }

        var chatMessage = MapServerMessage(serverMessage);
        // A reload with clearExisting may already have removed the bubble. Then IndexOf returns -1
        // and the message is inserted by time.
        var index = Messages.IndexOf(localMessage);
        if (index >= 0)
        {
            Messages[index] = chatMessage;
        }
        else
        {
            InsertMessageSorted(chatMessage);
        }

        if (serverMessage.Id != 0)
        {
            _serverMessageIds.Add(serverMessage.Id);
        }
    }

    private void ShowImagePreviewItem(int index)
    {
        if (index < 0 || index >= _imagePreviewItems.Count)
        {
            return;
        }

        var attachment = _imagePreviewItems[index];
        // A non-previewable item leaves the current image and index unchanged.
        if (!IsPreviewableAttachment(attachment))
        {
            return;
        }

        _imagePreviewIndex = index;
        ImagePreviewPath = attachment.PreviewImagePath;
        ImagePreviewTitle = string.IsNullOrWhiteSpace(attachment.FileName) ? "图片预览" : attachment.FileName;
        ImagePreviewVisible = true;
        NotifyImagePreviewStateChanged();
    }

    private void NotifyImagePreviewStateChanged()
    {
        OnPropertyChanged(nameof(CanImagePreviewPrevious));
        OnPropertyChanged(nameof(CanImagePreviewNext));
    }

    /// <summary>
    /// Setting CanRetry and filling ErrorText is what lets the user trigger RetryMessage on this
    /// bubble.
    /// </summary>
    private void MarkMessageFailed(SupportChatMessage message, Exception exception)
    {
        message.IsPending = false;
        message.StatusText = string.Empty;
        message.ErrorText = "发送失败：" + GetDisplayMessage(exception);
        message.CanRetry = true;
        foreach (var attachment in message.Attachments)
        {
            attachment.IsUploading = false;
            attachment.IsPreviewLoading = false;
            attachment.IsError = true;
            attachment.StatusText = "发送失败";
        }
    }

    /// <summary>
    /// Inserts before the first message with a later timestamp. Messages with equal times keep
    /// arrival order, and messages with no time are appended at the end and ignored when comparing.
    /// For existing times 10:00 and 10:05, a new 10:03 message goes to index 1.
    /// </summary>
    private void InsertMessageSorted(SupportChatMessage message)
    {
        if (!message.CreatedAt.HasValue)
        {
            Messages.Add(message);
            return;
        }

        for (var index = 0; index < Messages.Count; index++)
        {
            var existing = Messages[index];
            if (existing.CreatedAt.HasValue && existing.CreatedAt.Value > message.CreatedAt.Value)
            {
                Messages.Insert(index, message);
                return;
            }
        }

        Messages.Add(message);
    }

    private static SupportChatMessage MapServerMessage(SupportConversationMessageDto message)
    {
        // Messages from the client are shown as "我" with a sent status. Agent messages keep the
        // server's sender name, or a default name when it is blank.
        var isClient = IsClientSender(message.SenderType);
        var chatMessage = new SupportChatMessage
        {
            IsFromUser = isClient,
            SenderName = isClient ? "我" : string.IsNullOrWhiteSpace(message.SenderName) ? "客服" : message.SenderName,
            TimeText = FormatTime(message.CreatedAt ?? DateTimeOffset.Now),
            Text = message.Content,
            StatusText = isClient ? "已发送" : string.Empty,
            MessageId = message.Id == 0 ? null : message.Id,
            CreatedAt = message.CreatedAt,
            MessageType = message.MessageType
        };

        // A null AttachmentJson or a null Files list yields a message without attachments.
        foreach (var file in message.AttachmentJson?.Files ?? new List<SupportAttachmentFileDto>())
        {
            chatMessage.Attachments.Add(new SupportAttachmentItem
            {
                FileName = string.IsNullOrWhiteSpace(file.Name) ? Path.GetFileName(file.Url) : file.Name,
                Extension = GetDisplayExtension(file.Name, file.FileType, file.Url),
                SizeText = FormatBytes(file.FileSize),
                PreviewImagePath = NormalizeAttachmentUrl(file.Url),
                PreviewLoadText = "图片加载中...",
                CanView = true
            });
        }

        // Starts the preview downloads as soon as the message is mapped; mapping does not wait for
        // them.
        PrepareSupportAttachmentImages(chatMessage.Attachments);

        return chatMessage;
    }

    /// <summary>
    /// Only absolute http or https URLs are cached. Local paths, and URLs that
    /// NormalizeAttachmentUrl left empty, are shown as they are.
    /// </summary>
    private static void PrepareSupportAttachmentImages(IEnumerable<SupportAttachmentItem> attachments)
    {
        foreach (var attachment in attachments)
        {
            var imageUrl = attachment.PreviewImagePath;
            if (string.IsNullOrWhiteSpace(imageUrl)
                || !Uri.TryCreate(imageUrl, UriKind.Absolute, out var uri)
                || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                continue;
            }

            var cachePath = GetSupportImageCachePath(imageUrl);
            // On a cache hit the local file is used straight away and no download starts.
            if (File.Exists(cachePath))
            {
                attachment.PreviewImagePath = cachePath;
                attachment.IsPreviewLoading = false;
                attachment.PreviewLoadText = string.Empty;
                continue;
            }

            attachment.IsPreviewLoading = true;
            attachment.PreviewLoadText = "图片加载中...";
            // The download is not awaited; it updates the attachment later through OnUiAsync.
            _ = CacheSupportImageAsync(attachment, imageUrl, cachePath);
        }
    }

    /// <summary>
    /// Writing to a ".tmp" file first means cachePath only appears after the bytes are fully
    /// written, so the File.Exists checks never accept a partial file.
    /// </summary>
    private static async Task CacheSupportImageAsync(SupportAttachmentItem attachment, string imageUrl, string cachePath)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
            var bytes = await SupportImageHttp.GetByteArrayAsync(imageUrl);
            var tempPath = cachePath + ".tmp";
            await File.WriteAllBytesAsync(tempPath, bytes);

            // If another download of the same URL has already produced the file, that file is kept
            // and this copy is deleted.
            if (!File.Exists(cachePath))
            {
                File.Move(tempPath, cachePath);
            }
            else
            {
                File.Delete(tempPath);
            }

            await OnUiAsync(() =>
            {
                attachment.PreviewImagePath = cachePath;
                attachment.IsPreviewLoading = false;
                attachment.PreviewLoadText = string.Empty;
            });
        }
        catch
        {
            // On failure PreviewImagePath still holds the remote URL; only the loading indicator
            // is cleared.
            await OnUiAsync(() =>
            {
                attachment.IsPreviewLoading = false;
                attachment.PreviewLoadText = string.Empty;
            });
        }
    }

    /// <summary>
    /// Derives the cache file path. For a URL ending in "/files/a.PNG?x=1", the extension comes
    /// from AbsolutePath, giving ".PNG" with the query ignored; with no extension it defaults to
    /// ".jpg".
    /// </summary>
    private static string GetSupportImageCachePath(string imageUrl)
    {
        var extension = ".jpg";
        if (Uri.TryCreate(imageUrl, UriKind.Absolute, out var uri))
        {
            var uriExtension = Path.GetExtension(uri.AbsolutePath);
            if (!string.IsNullOrWhiteSpace(uriExtension))
            {
                extension = uriExtension;
            }
        }

        var cacheDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DLLDoctor",
            "SupportImageCache");
        // The SHA-256 of the URL's UTF-8 bytes gives 64 uppercase hex characters, so the same URL
        // always maps to the same file under local application data.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(imageUrl)));
        return Path.Combine(cacheDirectory, hash + extension);
    }

    private static bool IsClientSender(string senderType)
    {
        // Lower-cases the value and checks for substrings, so "CUSTOMER_APP" counts as the client
        // while "agent" or a null value does not.
        var value = senderType?.ToLowerInvariant() ?? string.Empty;
        return value.Contains("customer", StringComparison.Ordinal)
               || value.Contains("client", StringComparison.Ordinal)
               || value.Contains("user", StringComparison.Ordinal)
               || value.Contains("device", StringComparison.Ordinal)
               || value.Contains("我", StringComparison.Ordinal)
               || value.Contains("用户", StringComparison.Ordinal);
    }

    /// <summary>
    /// Looks for an extension in this order: Extension, then FileName, then the URL path, then the
    /// raw path. A missing dot is added because GetDisplayExtension stores values such as "PNG",
    /// which becomes ".PNG" and matches. The fallback "IMG" becomes ".IMG", which is not an image
    /// here.
    /// </summary>
    private static bool IsPreviewableAttachment(SupportAttachmentItem attachment)
    {
        if (string.IsNullOrWhiteSpace(attachment.PreviewImagePath))
        {
            return false;
        }

        var extension = attachment.Extension.Trim();
        if (string.IsNullOrWhiteSpace(extension))
        {
            extension = Path.GetExtension(attachment.FileName);
        }

        if (string.IsNullOrWhiteSpace(extension)
            && Uri.TryCreate(attachment.PreviewImagePath, UriKind.Absolute, out var uri))
        {
            extension = Path.GetExtension(uri.AbsolutePath);
        }

        if (string.IsNullOrWhiteSpace(extension))
        {
            extension = Path.GetExtension(attachment.PreviewImagePath);
        }

        if (string.IsNullOrWhiteSpace(extension))
        {
            return false;
        }

        if (!extension.StartsWith(".", StringComparison.Ordinal))
        {
            extension = "." + extension;
        }

        return ImageExtensions.Contains(extension);
    }

    /// <summary>
    /// Starts the copy at 5% and in the uploading state, so the bubble shows activity before the
    /// first upload begins.
    /// </summary>
    private static SupportAttachmentItem CloneForChatPreview(SupportAttachmentItem source)
    {
        return new SupportAttachmentItem
        {
            FileName = source.FileName,
            Extension = source.Extension,
            SizeText = source.SizeText,
            StatusText = "上传中...",
            PreviewImagePath = source.PreviewImagePath,
            PreviewLoadText = "图片上传中...",
            LocalPath = source.LocalPath,
            Progress = 5,
            IsUploading = true,
            IsPreviewLoading = true,
            CanView = true
        };
    }

    /// <summary>
    /// Validation problems are recorded on the item as IsError and StatusText instead of being
    /// thrown; AddImageAsync sorts files on that flag.
    /// </summary>
    private SupportAttachmentItem CreateSelectedImageItem(string filePath)
    {
        var item = new SupportAttachmentItem
        {
            LocalPath = filePath,
            FileName = Path.GetFileName(filePath),
            Extension = GetDisplayExtension(filePath),
            PreviewImagePath = filePath,
            CanRemove = true,
            CanView = true,
            StatusText = "待发送"
        };

        try
        {
            var info = new FileInfo(filePath);
            // A missing file gets "0 KB" here, and ValidateImageFile then rejects it.
            item.SizeText = info.Exists ? FormatBytes(info.Length) : "0 KB";
            var validationError = ValidateImageFile(info);
            if (!string.IsNullOrWhiteSpace(validationError))
            {
                item.StatusText = validationError;
                item.IsError = true;
            }
        }
        catch (Exception exception)
        {
            item.StatusText = GetDisplayMessage(exception);
            item.IsError = true;
        }

        return item;
    }

    /// <summary>
    /// Returns the first failing reason in this order: existence, extension, the 5 MB limit, then
    /// empty. It returns null when all checks pass.
    /// </summary>
    private static string? ValidateImageFile(FileInfo fileInfo)
    {
        if (!fileInfo.Exists)
        {
            return "文件不存在";
        }

        if (!ImageExtensions.Contains(fileInfo.Extension))
        {
            return "仅支持图片文件";
        }

        if (fileInfo.Length > MaxImageBytes)
        {
            return "单张不能超过 5MB";
        }

        if (fileInfo.Length == 0)
        {
            return "图片不能为空";
        }

        return null;
    }

    /// <summary>
    /// The item becomes non-removable and its error flag is cleared while the upload is in
    /// progress.
    /// </summary>
    private static void MarkAttachmentUploading(SupportAttachmentItem item, string statusText)
    {
        item.IsUploading = true;
        item.IsError = false;
        item.CanRemove = false;
        item.Progress = 5;
        item.StatusText = statusText;
    }

    private void OnConnectionStateChanged(object? sender, SupportConversationConnectionStateChangedEventArgs e)
    {
        _ = OnUiAsync(() =>
        {
            // Once setup has succeeded, Connecting, Reconnecting and Faulted are shown as
            // connected, because the timer keeps polling. Disconnected is still shown as it is.
            var canFallbackToPolling = _isInitialized
                && _conversationId.HasValue
                && e.State is SupportConversationConnectionState.Connecting
                    or SupportConversationConnectionState.Reconnecting
                    or SupportConversationConnectionState.Faulted;
            if (canFallbackToPolling)
            {
                ApplyPollingFallbackState();
                return;
            }

            ApplyConnectionState(e.State);
            if (!string.IsNullOrWhiteSpace(e.Message) && e.State == SupportConversationConnectionState.Faulted)
            {
                LastErrorText = e.Message;
            }
        });

        // After connecting, a silent merge sync picks up messages missed while disconnected; the
        // sync gate orders it with the other syncs.
        if (e.State == SupportConversationConnectionState.Connected && _conversationId.HasValue)
        {
            _ = SyncMessagesAsync(clearExisting: false, CancellationToken.None, showErrors: false);
        }
    }

    private void OnMessageReceived(object? sender, SupportConversationMessageReceivedEventArgs e)
    {
        // Pushed messages go through the same path as fetched ones, so duplicate ids and unread
        // counts are handled the same way.
        _ = OnUiAsync(() => AddServerMessage(e.Message));
    }

    private void OnErrorReceived(object? sender, SupportConversationErrorEventArgs e)
    {
        _ = OnUiAsync(() => LastErrorText = "客服连接异常：" + e.Message);
    }

    /// <summary>
    /// Any state not listed, including Disconnected, maps to the disconnected kind and text.
    /// </summary>
    private void ApplyConnectionState(SupportConversationConnectionState state)
    {
        ConnectionStatusKind = state switch
        {
            SupportConversationConnectionState.Connecting => "Connecting",
            SupportConversationConnectionState.Connected => "Connected",
            SupportConversationConnectionState.Reconnecting => "Reconnecting",
            SupportConversationConnectionState.Faulted => "Faulted",
            _ => "Disconnected"
        };

        ConnectionStatusText = state switch
        {
            SupportConversationConnectionState.Connecting => "在线客服 · 连接中",
            SupportConversationConnectionState.Connected => "在线客服 · 已连接",
            SupportConversationConnectionState.Reconnecting => "在线客服 · 重连中",
            SupportConversationConnectionState.Faulted => "在线客服 · 连接失败",
            _ => "在线客服 · 已断开"
        };
    }

    private void ApplyPollingFallbackState()
    {
        // Also clears LastErrorText, so an earlier connection error disappears once polling takes
        // over.
        ConnectionStatusKind = "Connected";
        ConnectionStatusText = "在线客服 · 已连接";
        LastErrorText = string.Empty;
    }

    private void StartMessageSyncTimer()
    {
        // Without an Application there is no dispatcher, and no timer is created.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            return;
        }

        _messageSyncTimer ??= new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = _messageSyncInterval
        };
        // Removing the handler before adding it keeps exactly one Tick subscription, however often
        // this runs.
        _messageSyncTimer.Tick -= OnMessageSyncTimerTick;
        _messageSyncTimer.Tick += OnMessageSyncTimerTick;
        if (!_messageSyncTimer.IsEnabled)
        {
            _messageSyncTimer.Start();
        }
    }

    private void OnMessageSyncTimerTick(object? sender, EventArgs e)
    {
        _ = RefreshMessagesInBackgroundAsync();
    }

    private async Task RefreshMessagesInBackgroundAsync()
    {
        // A tick is skipped while the previous refresh is still running, or before any
        // conversation exists.
        if (_isBackgroundSyncRunning || !_conversationId.HasValue)
        {
            return;
        }

        _isBackgroundSyncRunning = true;
        try
        {
            if (ShouldReconnectWebSocket())
            {
                await EnsureWebSocketConnectedAsync(CancellationToken.None, showErrors: false);
            }

            // Polling runs on every tick even while the WebSocket is connected; already-seen ids
            // make repeated fetches harmless.
            await SyncMessagesAsync(clearExisting: false, CancellationToken.None, showErrors: false);
        }
        finally
        {
            _isBackgroundSyncRunning = false;
        }
    }

    private void NotifySendStateChanged()
    {
        SendCommand.NotifyCanExecuteChanged();
        AddImageCommand.NotifyCanExecuteChanged();
    }

    private static string FormatTime(DateTimeOffset time)
    {
        // Produces year-month-day and 24-hour hour:minute, in local time.
        return time.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
    }

    /// <summary>
    /// Zero or negative sizes give "0 KB". 300 bytes gives max(1, 0.29), shown as "1 KB", and 1536
    /// gives "1.5 KB". 1,572,864 gives "1.5 MB" and 5,242,880 gives "5 MB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes <= 0)
        {
            return "0 KB";
        }

        if (bytes >= 1024 * 1024)
        {
            var megabytes = bytes / 1024D / 1024D;
            return $"{megabytes:0.##} MB";
        }

        var kilobytes = Math.Max(1D, bytes / 1024D);
        return $"{kilobytes:0.#} KB";
    }

    private static string GetDisplayExtension(string pathOrName)
    {
        var extension = Path.GetExtension(pathOrName);
        if (!string.IsNullOrWhiteSpace(extension))
        {
            // "photo.jpeg" gives "JPEG". A name with no extension gives "IMG", which the
            // three-argument overload uses to mean no extension was found.
            return extension.TrimStart('.').ToUpperInvariant();
        }

        return "IMG";
    }

    /// <summary>
    /// Tries the name, then the URL, then the MIME type. For example, a file with no extension in
    /// its name or URL and type "image/png" gives "PNG".
    /// </summary>
    private static string GetDisplayExtension(string fileName, string fileType, string url)
    {
        var extension = GetDisplayExtension(fileName);
        if (extension != "IMG")
        {
            return extension;
        }

        extension = GetDisplayExtension(url);
        if (extension != "IMG")
        {
            return extension;
        }

        if (fileType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
        {
            return fileType["image/".Length..].ToUpperInvariant();
        }

        return extension;
    }

    private static string NormalizeAttachmentUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return string.Empty;
        }

        // Absolute URLs are returned unchanged. A relative path starting with "/" replaces the
        // base's path, while one without a slash is appended after the base's trailing slash.
        if (Uri.TryCreate(url, UriKind.Absolute, out _))
        {
            return url;
        }

        return new Uri(new Uri(SupportApiBaseUrl), url).ToString();
    }

    private static string BuildImageValidationMessage(IReadOnlyList<string> invalidMessages)
    {
        if (invalidMessages.Count == 0)
        {
            return string.Empty;
        }

        // With five rejected files, three reasons are joined, followed by a note that two more
        // files failed validation.
        var visibleMessages = invalidMessages.Take(3).ToList();
        var text = string.Join("；", visibleMessages);
        if (invalidMessages.Count > visibleMessages.Count)
        {
            text += $"；另有 {invalidMessages.Count - visibleMessages.Count} 个文件未通过校验";
        }

        return text;
    }

    private static string GetDisplayMessage(Exception exception)
    {
        // Appends the server request id when one is present, so the error shown to the user can be
        // matched to that request.
        if (exception is SupportConversationApiException apiException
            && !string.IsNullOrWhiteSpace(apiException.RequestId))
        {
            return apiException.Message + "（RequestId: " + apiException.RequestId + "）";
        }

        // An exception with an empty message falls back to its type name, so the error text is
        // never just a bare prefix.
        return string.IsNullOrWhiteSpace(exception.Message)
            ? exception.GetType().Name
            : exception.Message;
    }

    /// <summary>
    /// Runs the action inline when no Application exists or when already on the UI thread.
    /// Otherwise it queues the action with InvokeAsync and returns a task that completes after the
    /// action has run; an exception thrown by the action surfaces through that task.
    /// </summary>
    private static Task OnUiAsync(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }

        return dispatcher.InvokeAsync(action).Task;
    }
}
