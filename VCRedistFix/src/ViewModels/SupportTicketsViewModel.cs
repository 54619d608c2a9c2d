using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VCRedistFix.Services;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace VCRedistFix.ViewModels;

public sealed partial class SupportTicketsViewModel : ObservableObject
{
    /// <summary>
    /// The size limit is 5 × 1024 × 1024 bytes, matching the "5MB" message.
    /// </summary>
    private const long MaxImageBytes = 5242880;
    private const int TicketPageSize = 100;
    private const string DefaultTicketType = "bug";
    private const string SupportApiBaseUrl = "https://support.example/";
    private static readonly HttpClient SupportImageHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(20)
    };
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg",
        ".jpeg",
        ".png",
        ".gif",
        ".webp",
        ".bmp",
        ".tif",
        ".tiff",
        ".ico",
        ".svg",
        ".avif",
        ".heic",
        ".heif"
    };

    private readonly ISupportTicketService _ticketService;
    private readonly ISupportReadStateStore _readStateStore;
    private readonly SupportUnreadState _unreadState;
    private const int TicketUnreadSnapshotConcurrency = 4;
    private bool _ignoreSelectionChange;
    private SupportTicketItem? _pendingTicket;
    private Task? _initializationTask;
    private System.Windows.Threading.DispatcherTimer? _ticketRefreshTimer;
    private bool _isInitialized;
    private bool _isBackgroundRefreshRunning;
    private readonly object _initializationLock = new();
    private readonly TimeSpan _ticketRefreshInterval = TimeSpan.FromSeconds(8);
    private List<SupportAttachmentItem> _attachmentPreviewItems = [];
    private SupportAttachmentItem? _currentAttachmentPreviewItem;
    private int _attachmentPreviewIndex = -1;
    private List<SupportTicketDto> _allTickets = [];
    private readonly Dictionary<long, string> _ticketReplySnapshots = [];
    private readonly HashSet<long> _ticketsWithUnreadReplies = [];
    private string _appliedTicketSearchKeyword = string.Empty;

    public event Action? ReturnChatRequested;

    public SupportUnreadState UnreadState => _unreadState;

    public SupportTicketsViewModel(ISupportTicketService ticketService, SupportUnreadState unreadState, ISupportReadStateStore readStateStore)
    {
        _ticketService = ticketService;
        _unreadState = unreadState;
        _readStateStore = readStateStore;
        NewTicketAttachments.CollectionChanged += OnAttachmentCollectionChanged;
        ReplyAttachments.CollectionChanged += OnAttachmentCollectionChanged;
    }

    public ObservableCollection<SupportTicketItem> Tickets { get; } = [];

    public ObservableCollection<SupportAttachmentItem> NewTicketAttachments { get; } = [];

    public ObservableCollection<SupportTicketConversationItem> DetailMessages { get; } = [];

    public ObservableCollection<SupportAttachmentItem> ReplyAttachments { get; } = [];

    public IReadOnlyList<string> IssueTypes { get; } =
    [
        "运行库修复",
        "DLL 缺失",
        "DirectX 修复",
        "系统清理",
        "其他问题"
    ];

    [ObservableProperty]
    private SupportTicketItem? _selectedTicket;

    [ObservableProperty]
    private bool _isDetailMode;

    [ObservableProperty]
    private bool _isDraftWarningVisible;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitTicketCommand))]
    [NotifyPropertyChangedFor(nameof(NewTicketTitleCountText))]
    private string _newTicketTitle = string.Empty;

    [ObservableProperty]
    private string _selectedIssueType = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitTicketCommand))]
    [NotifyPropertyChangedFor(nameof(NewTicketDescriptionCountText))]
    private string _newTicketDescription = string.Empty;

    [ObservableProperty]
    private string _replyTitle = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendReplyCommand))]
    [NotifyPropertyChangedFor(nameof(ReplyContentCountText))]
    private string _replyContent = string.Empty;

    [ObservableProperty]
    private bool _isReplyComposerExpanded;

    [ObservableProperty]
    private bool _isLoadingTickets;

    [ObservableProperty]
    private bool _isLoadingDetail;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitTicketCommand))]
    [NotifyCanExecuteChangedFor(nameof(AddAttachmentCommand))]
    private bool _isSubmitting;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendReplyCommand))]
    [NotifyCanExecuteChangedFor(nameof(AddAttachmentCommand))]
    private bool _isSendingReply;

    [ObservableProperty]
    private string _ticketSearchKeyword = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTicketListStatus))]
    private string _ticketListStatusText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDetailStatus))]
    private string _detailStatusText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSubmitStatus))]
    private string _submitStatusText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSubmitSuccess))]
    [NotifyPropertyChangedFor(nameof(IsSubmitError))]
    private string _submitStatusKind = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasReplyStatus))]
    private string _replyStatusText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsReplySuccess))]
    [NotifyPropertyChangedFor(nameof(IsReplyError))]
    private string _replyStatusKind = string.Empty;

    [ObservableProperty]
    private bool _attachmentPreviewVisible;

    [ObservableProperty]
    private string _attachmentPreviewPath = string.Empty;

    [ObservableProperty]
    private string _attachmentPreviewTitle = string.Empty;

    public bool IsNewTicketMode => !IsDetailMode;

    public string NewTicketTitleCountText => $"{NewTicketTitle.Length}/100";

    public string NewTicketDescriptionCountText => $"{NewTicketDescription.Length}/2000";

    public string ReplyContentCountText => $"{ReplyContent.Length}/2000";

    public bool HasTicketListStatus => !string.IsNullOrWhiteSpace(TicketListStatusText);

    public bool HasDetailStatus => !string.IsNullOrWhiteSpace(DetailStatusText);

    public bool HasSubmitStatus => !string.IsNullOrWhiteSpace(SubmitStatusText);

    public bool IsSubmitSuccess => SubmitStatusKind.Equals("Success", StringComparison.OrdinalIgnoreCase);

    public bool IsSubmitError => SubmitStatusKind.Equals("Error", StringComparison.OrdinalIgnoreCase);

    public bool HasReplyStatus => !string.IsNullOrWhiteSpace(ReplyStatusText);

    public bool IsReplySuccess => ReplyStatusKind.Equals("Success", StringComparison.OrdinalIgnoreCase);

    public bool IsReplyError => ReplyStatusKind.Equals("Error", StringComparison.OrdinalIgnoreCase);

    public bool CanAttachmentPreviewPrevious => _attachmentPreviewIndex > 0;

    public bool CanAttachmentPreviewNext => _attachmentPreviewIndex >= 0 && _attachmentPreviewIndex < _attachmentPreviewItems.Count - 1;

    public string ReplyComposerButtonText => IsReplyComposerExpanded ? "收起回复" : HasReplyDraft() ? "继续回复" : "展开回复";

    /// <summary>
    /// The first call starts the load. Concurrent calls share the same task while it runs. After a
    /// successful load, each call restarts the timer and fires a background refresh. If the load
    /// failed, _isInitialized stays false, so the next call retries the full load.
    /// </summary>
    public Task InitializeAsync()
    {
        // The lock only guards choosing or creating the task. The load itself runs outside it,
        // because the returned task is awaited by the caller.
        lock (_initializationLock)
        {
            if (_isInitialized)
            {
                StartTicketRefreshTimer();
                _ = RefreshTicketsInBackgroundAsync();
                return Task.CompletedTask;
            }

            if (_initializationTask is { IsCompleted: false })
            {
                return _initializationTask;
            }

            _initializationTask = LoadTicketsAsync(CancellationToken.None);
            return _initializationTask;
        }
    }

    public void MarkCurrentTicketsAsRead()
    {
        // Only tickets with a positive id and a non-empty snapshot are persisted.
        _readStateStore.MarkTicketsRead(_ticketReplySnapshots
            .Where(entry => entry.Key > 0 && !string.IsNullOrWhiteSpace(entry.Value))
            .Select(entry => new SupportTicketReadMarker(entry.Key, entry.Value)));
        _unreadState.MarkTicketsRead();
    }

    public void ResetTicketSearch()
    {
        TicketSearchKeyword = string.Empty;
        _appliedTicketSearchKeyword = string.Empty;
        if (_isInitialized)
        {
            ApplyCurrentTicketFilter();
        }
    }

    public void ActivateNewTicket()
    {
        _ignoreSelectionChange = true;
        SelectedTicket = null;
        _ignoreSelectionChange = false;
        IsDetailMode = false;
        IsDraftWarningVisible = false;
        IsReplyComposerExpanded = false;
        DetailStatusText = string.Empty;
        DetailMessages.Clear();
        _ = InitializeAsync();
    }

    partial void OnSelectedTicketChanged(SupportTicketItem? value)
    {
        if (_ignoreSelectionChange || value is null)
        {
            return;
        }

        // While a new-ticket draft is unsaved, clicking a ticket does not open it. The click is
        // parked in _pendingTicket and a warning is shown; ContinueSwitch or CancelSwitch resolves
        // it.
        if (!IsDetailMode && HasUnsavedDraft())
        {
            _pendingTicket = value;
            IsDraftWarningVisible = true;
            _ignoreSelectionChange = true;
            // The list selection is reverted so the form stays visible. The flag stops this reset
            // from re-entering the handler.
            SelectedTicket = null;
            _ignoreSelectionChange = false;
            return;
        }

        _ = ShowTicketDetailAsync(value, CancellationToken.None);
    }

    partial void OnIsDetailModeChanged(bool value)
    {
        OnPropertyChanged(nameof(IsNewTicketMode));
        NotifyCommandStates();
    }

    partial void OnReplyTitleChanged(string value)
    {
        OnPropertyChanged(nameof(ReplyComposerButtonText));
        SendReplyCommand.NotifyCanExecuteChanged();
    }

    partial void OnReplyContentChanged(string value)
    {
        OnPropertyChanged(nameof(ReplyComposerButtonText));
    }

    partial void OnIsReplyComposerExpandedChanged(bool value)
    {
        OnPropertyChanged(nameof(ReplyComposerButtonText));
        NotifyCommandStates();
    }

    [RelayCommand]
    private void ShowNewTicket()
    {
        ActivateNewTicket();
    }

    [RelayCommand]
    private async Task ApplyTicketSearchAsync()
    {
        // The typed keyword only takes effect here. Background refreshes filter by
        // _appliedTicketSearchKeyword, so half-typed input does not change the list.
        _appliedTicketSearchKeyword = TicketSearchKeyword.Trim();
        // Before the first successful load, searching triggers that load, which then applies the
        // keyword.
        if (!_isInitialized && !IsLoadingTickets)
        {
            await LoadTicketsAsync(CancellationToken.None);
            return;
        }

        ApplyCurrentTicketFilter();
    }

    [RelayCommand]
    private async Task ContinueSwitchAsync()
    {
        var ticket = _pendingTicket;
        _pendingTicket = null;
        IsDraftWarningVisible = false;

        if (ticket is not null)
        {
            await ShowTicketDetailAsync(ticket, CancellationToken.None);
        }
    }

    [RelayCommand]
    private void CancelSwitch()
    {
        _pendingTicket = null;
        IsDraftWarningVisible = false;
    }

    [RelayCommand(CanExecute = nameof(CanSubmitTicket))]
    private async Task SubmitTicketAsync()
    {
        var title = NewTicketTitle.Trim();
        var content = NewTicketDescription.Trim();
        if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(content))
        {
            SetSubmitStatus("请先填写工单标题和问题描述。", "Error");
            return;
        }

        try
        {
            IsSubmitting = true;
            SetSubmitStatus(string.Empty, string.Empty);
            // Images are uploaded before the ticket is created. They are attached through a
            // follow-up message, because CreateTicketAsync takes no files.
            var uploadedFiles = await UploadAttachmentsAsync(NewTicketAttachments, "提交", CancellationToken.None);
            var ticket = await _ticketService.CreateTicketAsync(GetTicketType(), title, content, CancellationToken.None);
            var ticketId = ticket.EffectiveTicketId;
            // The follow-up message is sent only when a positive id came back and there is at
            // least one uploaded file.
            if (ticketId > 0 && uploadedFiles.Count > 0)
            {
                await _ticketService.SendMessageAsync(ticketId, "补充图片附件", uploadedFiles, CancellationToken.None);
            }

            ClearNewTicketDraft();
            SetSubmitStatus("提交成功，客服会尽快联系您。", "Success");
            await LoadTicketsAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            SetSubmitStatus("提交失败，请重试：" + GetDisplayMessage(ex), "Error");
            // Attachments that already uploaded keep their UploadedFile, so a retry reuses them
            // instead of uploading again.
            ResetFailedAttachments(NewTicketAttachments);
        }
        finally
        {
            IsSubmitting = false;
            NotifyCommandStates();
        }
    }

    private bool CanSubmitTicket()
    {
        return !IsSubmitting && !string.IsNullOrWhiteSpace(NewTicketTitle) && !string.IsNullOrWhiteSpace(NewTicketDescription);
    }

    [RelayCommand(CanExecute = nameof(CanSendReply))]
    private async Task SendReplyAsync()
    {
        if (SelectedTicket is null || SelectedTicket.Id <= 0)
        {
            return;
        }

        var content = BuildReplyContent();
        // A reply needs text or at least one image. An image-only reply is sent with a fixed
        // caption.
        if (string.IsNullOrWhiteSpace(content) && ReplyAttachments.Count == 0)
        {
            SetReplyStatus("请先填写回复内容或选择图片。", "Error");
            return;
        }

        try
        {
            IsSendingReply = true;
            SetReplyStatus(string.Empty, string.Empty);
            var attachments = await UploadAttachmentsAsync(ReplyAttachments, "发送", CancellationToken.None);
            if (string.IsNullOrWhiteSpace(content))
            {
                content = "补充图片附件";
            }

            await _ticketService.SendMessageAsync(SelectedTicket.Id, content, attachments, CancellationToken.None);
            ReplyTitle = string.Empty;
            ReplyContent = string.Empty;
            ReplyAttachments.Clear();
            // The conversation is reloaded so the sent message shows as the server stored it.
            await ShowTicketDetailAsync(SelectedTicket, CancellationToken.None);
            SetReplyStatus("回复已发送。", "Success");
            return;
        }
        catch (Exception ex)
        {
            SetReplyStatus("回复失败，请重试：" + GetDisplayMessage(ex), "Error");
            ResetFailedAttachments(ReplyAttachments);
        }
        finally
        {
            IsSendingReply = false;
            NotifyCommandStates();
        }
    }

    private bool CanSendReply()
    {
        return IsDetailMode &&
               SelectedTicket is { Id: > 0 } &&
               !IsSendingReply &&
               (!string.IsNullOrWhiteSpace(ReplyTitle) || !string.IsNullOrWhiteSpace(ReplyContent) || ReplyAttachments.Count > 0);
    }

    [RelayCommand(CanExecute = nameof(CanAddAttachment))]
    private void AddAttachment()
    {
        // Picked files go to the reply only while a ticket is open and the composer is expanded.
        // Otherwise they go to the new-ticket draft.
        var targetAttachments = IsDetailMode && IsReplyComposerExpanded ? ReplyAttachments : NewTicketAttachments;
        var openFileDialog = new OpenFileDialog
        {
            Title = "选择图片",
            Multiselect = true,
            Filter = "图片文件|*.jpg;*.jpeg;*.png;*.gif;*.webp;*.bmp;*.tif;*.tiff;*.ico;*.svg;*.avif;*.heic;*.heif|所有文件|*.*"
        };

        if (openFileDialog.ShowDialog() != true)
        {
            return;
        }

        var invalidMessages = new List<string>();
        foreach (var fileName in openFileDialog.FileNames)
        {
            var item = CreateLocalAttachmentItem(fileName);
            if (item.IsError)
            {
                invalidMessages.Add($"{item.FileName}：{item.StatusText}");
                continue;
            }

            targetAttachments.Add(item);
        }

        if (invalidMessages.Count > 0)
        {
            var message = BuildValidationMessage(invalidMessages);
            // Validation errors are reported beside whichever form received the files. Rejected
            // files are never added.
            if (ReferenceEquals(targetAttachments, ReplyAttachments))
            {
                SetReplyStatus(message, "Error");
            }
            else
            {
                SetSubmitStatus(message, "Error");
            }
        }
    }

    private bool CanAddAttachment()
    {
        return !IsSubmitting && !IsSendingReply;
    }

    [RelayCommand]
    private void RemoveAttachment(SupportAttachmentItem? attachment)
    {
        if (attachment is null || !attachment.CanRemove || IsSubmitting || IsSendingReply)
        {
            return;
        }

        // An attachment belongs to only one of the two collections, so removal tries the draft
        // first and then the reply.
        if (NewTicketAttachments.Remove(attachment))
        {
            NotifyCommandStates();
            return;
        }

        ReplyAttachments.Remove(attachment);
        NotifyCommandStates();
    }

    [RelayCommand]
    private void ViewAttachment(SupportAttachmentItem? attachment)
    {
        if (attachment is null || !attachment.CanView)
        {
            return;
        }

        if (IsPreviewableAttachment(attachment))
        {
            OpenAttachmentPreview(attachment);
            return;
        }

        var targetPath = GetAttachmentTargetPath(attachment);
        // Non-image attachments are opened externally only if they are http or https URLs. Local
        // or unparsable paths are ignored.
        if (string.IsNullOrWhiteSpace(targetPath) || !IsHttpUrl(targetPath))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(targetPath)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            var message = "附件打开失败：" + GetDisplayMessage(ex);
            if (IsDetailMode)
            {
                SetReplyStatus(message, "Error");
            }
            else
            {
                SetSubmitStatus(message, "Error");
            }
        }
    }

    [RelayCommand]
    private void PreviousAttachmentPreview()
    {
        ShowAttachmentPreviewItem(_attachmentPreviewIndex - 1);
    }

    [RelayCommand]
    private void NextAttachmentPreview()
    {
        ShowAttachmentPreviewItem(_attachmentPreviewIndex + 1);
    }

    [RelayCommand]
    private void CloseAttachmentPreview()
    {
        AttachmentPreviewVisible = false;
        AttachmentPreviewPath = string.Empty;
        AttachmentPreviewTitle = string.Empty;
        _currentAttachmentPreviewItem = null;
        _attachmentPreviewItems = [];
        _attachmentPreviewIndex = -1;
        NotifyAttachmentPreviewStateChanged();
    }

    private void OpenAttachmentPreview(SupportAttachmentItem attachment)
    {
        PrepareSupportAttachmentImages([attachment]);

        _attachmentPreviewItems = ResolveAttachmentPreviewItems(attachment);
        // The preview pages through the images of the message or form that owns the clicked
        // attachment. If it is not found there, the preview shows just this one.
        _attachmentPreviewIndex = _attachmentPreviewItems.FindIndex(item => ReferenceEquals(item, attachment));

        if (_attachmentPreviewIndex < 0)
        {
            _attachmentPreviewItems = [attachment];
            _attachmentPreviewIndex = 0;
        }

        ShowAttachmentPreviewItem(_attachmentPreviewIndex);
    }

    private List<SupportAttachmentItem> ResolveAttachmentPreviewItems(SupportAttachmentItem attachment)
    {
        var message = DetailMessages.FirstOrDefault(item => item.Attachments.Any(item => ReferenceEquals(item, attachment)));
        if (message is not null)
        {
            return message.Attachments
                .Where(IsPreviewableAttachment)
                .ToList();
        }

        if (NewTicketAttachments.Any(item => ReferenceEquals(item, attachment)))
        {
            return NewTicketAttachments
                .Where(IsPreviewableAttachment)
                .ToList();
        }

        if (ReplyAttachments.Any(item => ReferenceEquals(item, attachment)))
        {
            return ReplyAttachments
                .Where(IsPreviewableAttachment)
                .ToList();
        }

        return IsPreviewableAttachment(attachment) ? [attachment] : [];
    }

    private void ShowAttachmentPreviewItem(int index)
    {
        // Out-of-range navigation and attachments with no path are ignored, so the index stays on
        // the current image.
        if (index < 0 || index >= _attachmentPreviewItems.Count)
        {
            return;
        }

        var attachment = _attachmentPreviewItems[index];
        var targetPath = GetAttachmentTargetPath(attachment);
        if (string.IsNullOrWhiteSpace(targetPath))
        {
            return;
        }

        PrepareSupportAttachmentImages([attachment]);
        _attachmentPreviewIndex = index;
        _currentAttachmentPreviewItem = attachment;
        AttachmentPreviewPath = targetPath;
        AttachmentPreviewTitle = string.IsNullOrWhiteSpace(attachment.FileName) ? "图片预览" : attachment.FileName;
        AttachmentPreviewVisible = true;
        NotifyAttachmentPreviewStateChanged();
    }

    private void NotifyAttachmentPreviewStateChanged()
    {
        OnPropertyChanged(nameof(CanAttachmentPreviewPrevious));
        OnPropertyChanged(nameof(CanAttachmentPreviewNext));
    }

    [RelayCommand]
    private void ClearNewTicket()
    {
        ClearNewTicketDraft();
        SetSubmitStatus(string.Empty, string.Empty);
    }

    [RelayCommand]
    private void ToggleReplyComposer()
    {
        IsReplyComposerExpanded = !IsReplyComposerExpanded;
    }

    [RelayCommand]
    private void ReturnChat()
    {
        ReturnChatRequested?.Invoke();
    }

    private async Task LoadTicketsAsync(CancellationToken cancellationToken)
    {
        try
        {
            IsLoadingTickets = true;
            TicketListStatusText = "正在加载工单...";
            _allTickets = await LoadAllTicketsAsync(cancellationToken);
            await RefreshTicketReplySnapshotsAsync(_allTickets, countAsUnread: true, cancellationToken);
            ApplyCurrentTicketFilter();
            _isInitialized = true;
            StartTicketRefreshTimer();
        }
        catch (Exception ex)
        {
            TicketListStatusText = "工单加载失败：" + GetDisplayMessage(ex);
        }
        finally
        {
            IsLoadingTickets = false;
        }
    }

    private async Task ShowTicketDetailAsync(SupportTicketItem ticket, CancellationToken cancellationToken)
    {
        try
        {
            // The marker is cleared and the read snapshot persisted before the detail loads, so a
            // failed load still counts as read.
            ClearUnreadReplyMarker(ticket.Id);
            IsLoadingDetail = true;
            DetailStatusText = "正在加载工单详情...";
            DetailMessages.Clear();
            SetReplyStatus(string.Empty, string.Empty);
            // The selection is set without re-entering OnSelectedTicketChanged, which would
            // otherwise start a second detail load.
            _ignoreSelectionChange = true;
            SelectedTicket = ticket;
            _ignoreSelectionChange = false;
            IsDetailMode = true;
            IsDraftWarningVisible = false;
            IsReplyComposerExpanded = false;

            var detail = await _ticketService.GetTicketAsync(ticket.Id, cancellationToken);
            var refreshedTicket = MapTicketItem(detail);
            // The list entry is replaced with the fresh detail, so status and time agree with the
            // open conversation. The selection is then re-pointed to the new instance.
            ReplaceTicketItem(refreshedTicket);

            _ignoreSelectionChange = true;
            SelectedTicket = refreshedTicket;
            _ignoreSelectionChange = false;

            foreach (var message in MapTicketDetail(detail))
            {
                DetailMessages.Add(message);
            }

            DetailStatusText = DetailMessages.Count == 0 ? "暂无工单沟通记录" : string.Empty;
        }
        catch (Exception ex)
        {
            DetailStatusText = "工单详情加载失败：" + GetDisplayMessage(ex);
        }
        finally
        {
            IsLoadingDetail = false;
        }
    }

    private IReadOnlyList<SupportTicketConversationItem> MapTicketDetail(SupportTicketDto ticket)
    {
        // Internal notes are hidden. Messages with no timestamp sort first, and Id breaks ties.
        var messages = ticket.Messages
            .Where(message => !message.IsInternal)
            .OrderBy(message => message.CreatedAt ?? DateTimeOffset.MinValue)
            .ThenBy(message => message.Id)
            .ToList();

        // When there are no visible messages, the ticket's own title and body are shown as the
        // user's original submission.
        if (messages.Count == 0)
        {
            return
            [
                new SupportTicketConversationItem
                {
                    Kind = "User",
                    SenderTitle = "用户提交",
                    TimeText = FormatFullTime(ticket.CreatedAt ?? DateTimeOffset.Now),
                    Title = ticket.Title,
                    Content = ticket.Content
                }
            ];
        }

        var hasClientMessage = false;
        var result = new List<SupportTicketConversationItem>();
        foreach (var message in messages)
        {
            var isClient = IsClientSender(message.SenderType);
            // Only the first client message is labelled as the submission and may borrow the
            // ticket title. Later client messages are supplements.
            var isFirstClientMessage = isClient && !hasClientMessage;
            if (isClient)
            {
                hasClientMessage = true;
            }

            result.Add(MapTicketMessage(ticket, message, isFirstClientMessage));
        }

        return result;
    }

    private SupportTicketConversationItem MapTicketMessage(SupportTicketDto ticket, SupportTicketMessageDto message, bool isFirstClientMessage)
    {
        var isClient = IsClientSender(message.SenderType);
        var conversationItem = new SupportTicketConversationItem
        {
            Kind = isClient ? "User" : "Support",
            SenderTitle = GetSenderTitle(isClient, isFirstClientMessage, message.SenderName),
            TimeText = FormatFullTime(message.CreatedAt ?? DateTimeOffset.Now),
            Title = GetMessageTitle(ticket, message, isClient, isFirstClientMessage),
            Content = message.Content
        };

        foreach (var file in message.AttachmentJson?.Files ?? [])
        {
            conversationItem.Attachments.Add(MapAttachment(file, canRemove: false));
        }

        PrepareSupportAttachmentImages(conversationItem.Attachments);

        return conversationItem;
    }

    private SupportTicketItem MapTicketItem(SupportTicketDto ticket)
    {
        var hasUnreadReply = _ticketsWithUnreadReplies.Contains(ticket.EffectiveTicketId);
        var updatedAt = ticket.UpdatedAt ?? ticket.CreatedAt;
        return new SupportTicketItem
        {
            Id = ticket.EffectiveTicketId,
            Title = string.IsNullOrWhiteSpace(ticket.Title) ? "未命名工单" : ticket.Title,
            TicketNo = string.IsNullOrWhiteSpace(ticket.TicketNo) ? $"#{ticket.EffectiveTicketId}" : ticket.TicketNo,
            StatusText = GetStatusText(ticket.Status),
            StatusKind = GetStatusKind(ticket.Status),
            ListTagText = GetStatusText(ticket.Status),
            ListTagKind = GetStatusKind(ticket.Status),
            HasUnreadReply = hasUnreadReply,
            TimeText = FormatListTime(updatedAt),
            UpdatedAtText = FormatFullTime(updatedAt)
        };
    }

    private SupportAttachmentItem MapAttachment(SupportAttachmentFileDto file, bool canRemove)
    {
        var name = string.IsNullOrWhiteSpace(file.Name) ? Path.GetFileName(file.Url) : file.Name;
        var attachment = new SupportAttachmentItem
        {
            FileName = name,
            Extension = GetDisplayExtension(name, file.FileType, file.Url),
            SizeText = FormatBytes(file.FileSize),
            PreviewImagePath = NormalizeAttachmentUrl(file.Url),
            UploadedFile = file,
            CanRemove = canRemove,
            CanView = true
        };
        PrepareSupportAttachmentImages([attachment]);
        return attachment;
    }

    private void PrepareSupportAttachmentImages(IEnumerable<SupportAttachmentItem> attachments)
    {
        foreach (var attachment in attachments)
        {
            // Attachments that already have a local file are never downloaded. Only image types
            // are cached.
            if (!string.IsNullOrWhiteSpace(attachment.LocalPath) || !IsPreviewableAttachment(attachment))
            {
                continue;
            }

            var imageUrl = attachment.PreviewImagePath;
            // Only absolute http or https URLs are fetched. Paths that are already local, such as
            // an earlier cache hit, are left alone.
            if (string.IsNullOrWhiteSpace(imageUrl) ||
                !Uri.TryCreate(imageUrl, UriKind.Absolute, out var uri) ||
                uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                continue;
            }

            var cachePath = GetSupportImageCachePath(imageUrl, attachment.Extension);
            // If a cached copy exists it is used synchronously, with no network request.
            if (File.Exists(cachePath))
            {
                attachment.PreviewImagePath = cachePath;
                attachment.IsPreviewLoading = false;
                attachment.PreviewLoadText = string.Empty;
                continue;
            }

            attachment.IsPreviewLoading = true;
            attachment.PreviewLoadText = "图片加载中...";
            _ = CacheSupportImageAsync(attachment, imageUrl, cachePath);
        }
    }

    /// <summary>
    /// The image is written to a ".tmp" file and then moved, so a partly written file is never
    /// found by File.Exists. If another download for the same URL finished first, the extra copy is
    /// deleted.
    /// </summary>
    private async Task CacheSupportImageAsync(SupportAttachmentItem attachment, string imageUrl, string cachePath)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
            var bytes = await SupportImageHttp.GetByteArrayAsync(imageUrl);
            var tempPath = cachePath + ".tmp";
            await File.WriteAllBytesAsync(tempPath, bytes);
            if (!File.Exists(cachePath))
            {
                File.Move(tempPath, cachePath);
            }
            else
            {
                File.Delete(tempPath);
            }

            // The attachment and preview properties are updated on the UI dispatcher, because the
            // awaited I/O may resume elsewhere.
            await OnUiAsync(() =>
            {
                attachment.PreviewImagePath = cachePath;
                attachment.IsPreviewLoading = false;
                attachment.PreviewLoadText = string.Empty;
                // The open preview is switched to the local file only if it still shows this same
                // attachment.
                if (AttachmentPreviewVisible && ReferenceEquals(_currentAttachmentPreviewItem, attachment))
                {
                    AttachmentPreviewPath = cachePath;
                }
            });
        }
        catch
        {
            await OnUiAsync(() =>
            {
                attachment.IsPreviewLoading = false;
                attachment.PreviewLoadText = string.Empty;
            });
        }
    }

    private static string GetSupportImageCachePath(string imageUrl, string? extensionHint)
    {
        // The extension comes from the attachment hint first, then from the URL path, and finally
        // defaults to ".jpg".
        var extension = NormalizeExtension(extensionHint);
        if (string.IsNullOrWhiteSpace(extension))
        {
            extension = ".jpg";
            if (Uri.TryCreate(imageUrl, UriKind.Absolute, out var uri))
            {
                var urlExtension = Path.GetExtension(uri.AbsolutePath);
                if (!string.IsNullOrWhiteSpace(urlExtension))
                {
                    extension = urlExtension;
                }
            }
        }

        var cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DLLDoctor", "SupportImageCache");
        // The cache file name is the uppercase hex SHA-256 of the full URL (64 characters). Each
        // distinct URL maps to one stable file, and query strings never reach the file system.
        var fileName = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(imageUrl)));
        return Path.Combine(cacheDir, fileName + extension);
    }

    private static string? GetAttachmentTargetPath(SupportAttachmentItem attachment)
    {
        if (!string.IsNullOrWhiteSpace(attachment.LocalPath))
        {
            return attachment.LocalPath;
        }

        return attachment.PreviewImagePath;
    }

    private static bool IsPreviewableAttachment(SupportAttachmentItem attachment)
    {
        if (string.IsNullOrWhiteSpace(GetAttachmentTargetPath(attachment)))
        {
            return false;
        }

        // The image type is taken from the first source that yields an extension: Extension, then
        // FileName, then the URL path, then LocalPath.
        var extension = NormalizeExtension(attachment.Extension);
        if (string.IsNullOrWhiteSpace(extension))
        {
            extension = NormalizeExtension(Path.GetExtension(attachment.FileName));
        }
        if (string.IsNullOrWhiteSpace(extension) &&
            Uri.TryCreate(attachment.PreviewImagePath, UriKind.Absolute, out var uri))
        {
            extension = NormalizeExtension(Path.GetExtension(uri.AbsolutePath));
        }
        if (string.IsNullOrWhiteSpace(extension))
        {
            extension = NormalizeExtension(Path.GetExtension(attachment.LocalPath));
        }

        return !string.IsNullOrWhiteSpace(extension) && ImageExtensions.Contains(extension);
    }

    private static bool IsHttpUrl(string value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
               (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    private static string NormalizeAttachmentUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return string.Empty;
        }

        if (Uri.TryCreate(url, UriKind.Absolute, out _))
        {
            return url;
        }

        var baseUri = new Uri(SupportApiBaseUrl, UriKind.Absolute);
        return new Uri(baseUri, url).ToString();
    }

    private static string NormalizeExtension(string? extension)
    {
        if (string.IsNullOrWhiteSpace(extension))
        {
            return string.Empty;
        }

        var value = extension.Trim();
        // A leading dot is added and the value is lower-cased. For example, "PNG" becomes ".png"
        // and ".Jpg" becomes ".jpg".
        return value.StartsWith(".", StringComparison.Ordinal) ? value.ToLowerInvariant() : "." + value.ToLowerInvariant();
    }

    private void ReplaceTicketItem(SupportTicketItem item)
    {
        for (var index = 0; index < Tickets.Count; index++)
        {
            if (Tickets[index].Id == item.Id)
            {
                Tickets[index] = item;
                return;
            }
        }

        Tickets.Insert(0, item);
    }

    private void ApplyTicketList(IEnumerable<SupportTicketDto> tickets, IEnumerable<long>? knownTicketIds = null)
    {
        var selectedId = SelectedTicket?.Id;
        var ticketItems = tickets
            .OrderByDescending(ticket => ticket.UpdatedAt ?? ticket.CreatedAt ?? DateTimeOffset.MinValue)
            .Select(MapTicketItem)
            .ToList();
        var nextIds = ticketItems.Select(ticket => ticket.Id).ToHashSet();
        // Unread markers are pruned against the full ticket set, not the filtered one. A search
        // therefore hides flagged tickets without losing their unread state. When no known ids are
        // passed, the visible ids are used.
        var allKnownIds = (knownTicketIds ?? nextIds).ToHashSet();
        _ticketsWithUnreadReplies.RemoveWhere(ticketId => !allKnownIds.Contains(ticketId));

        // Removing, moving and replacing items can make the bound list selection change or go
        // null. The flag stops OnSelectedTicketChanged from treating these as user clicks, and the
        // finally block restores it even if an update throws.
        _ignoreSelectionChange = true;
        try
        {
            // Stale items are removed first, then each target slot is filled by moving or
            // inserting. This reorders in place instead of clearing, so the list keeps its scroll
            // position and selection. Walking backwards keeps the remaining indexes valid during
            // removal.
            for (var index = Tickets.Count - 1; index >= 0; index--)
            {
                if (!nextIds.Contains(Tickets[index].Id))
                {
                    Tickets.RemoveAt(index);
                }
            }

            for (var targetIndex = 0; targetIndex < ticketItems.Count; targetIndex++)
            {
                var ticket = ticketItems[targetIndex];
                var sourceIndex = -1;
                for (var index = 0; index < Tickets.Count; index++)
                {
                    if (Tickets[index].Id == ticket.Id)
                    {
                        sourceIndex = index;
                        break;
                    }
                }

                if (sourceIndex < 0)
                {
                    Tickets.Insert(targetIndex, ticket);
                    continue;
                }

                if (sourceIndex != targetIndex)
                {
                    Tickets.Move(sourceIndex, targetIndex);
                }
                // The item is replaced even when already in position, so changed status, time or
                // unread flag reach the view.
                Tickets[targetIndex] = ticket;
            }

            if (selectedId.HasValue)
            {
                // The selection is re-pointed to the new instance with the same id. It becomes
                // null if that ticket was filtered out or removed.
                SelectedTicket = Tickets.FirstOrDefault(ticket => ticket.Id == selectedId.Value);
            }
        }
        finally
        {
            _ignoreSelectionChange = false;
        }
    }

    private async Task RefreshTicketReplySnapshotsAsync(IEnumerable<SupportTicketDto> tickets, bool countAsUnread, CancellationToken cancellationToken)
    {
        var ticketIds = tickets
            .ToList()
            .Select(ticket => ticket.EffectiveTicketId)
            .Where(ticketId => ticketId > 0)
            .Distinct()
            .ToList();

        // Snapshots for tickets no longer returned by the server are dropped, so the dictionary
        // only tracks the current list. This also keeps MarkCurrentTicketsAsRead from persisting
        // markers for tickets that have vanished.
        foreach (var staleTicketId in _ticketReplySnapshots.Keys.ToList())
        {
            if (!ticketIds.Contains(staleTicketId))
            {
                _ticketReplySnapshots.Remove(staleTicketId);
            }
        }

        if (ticketIds.Count == 0)
        {
            return;
        }

        // Detail requests are capped at TicketUnreadSnapshotConcurrency (4) at a time, since one
        // GetTicketAsync is issued per ticket. Disposing the limiter at scope end is fine because
        // WhenAll has awaited every task that uses it.
        using var concurrencyLimiter = new SemaphoreSlim(TicketUnreadSnapshotConcurrency);
        // Results come back in ticketIds order, and each carries its own TicketId, so the loop
        // below does not depend on completion order.
        var snapshots = await Task.WhenAll(ticketIds.Select(ticketId =>
            LoadTicketReplySnapshotAsync(ticketId, concurrencyLimiter, cancellationToken)));
        var unreadCount = 0;
        var needsFilterRefresh = false;

        foreach (var snapshot in snapshots)
        {
            if (!snapshot.Success)
            {
                continue;
            }

            // An identical snapshot is skipped, so each refresh counts a given reply at most once.
            // Without this, every 8-second tick would re-add the same unread reply to the counter.
            var hasKnownSnapshot = _ticketReplySnapshots.TryGetValue(snapshot.TicketId, out var knownSnapshot);
            if (hasKnownSnapshot && string.Equals(knownSnapshot, snapshot.Value, StringComparison.Ordinal))
            {
                continue;
            }

            _ticketReplySnapshots[snapshot.TicketId] = snapshot.Value;
            // Only a latest message not sent by the client (see IsClientSender) can make a ticket
            // unread. A new client message still replaces the stored snapshot, so the next support
            // reply differs from it.
            if (!snapshot.IsLatestSupportReply || string.IsNullOrWhiteSpace(snapshot.Value))
            {
                continue;
            }

            // While the tickets screen is active, a new support reply is persisted as read at once
            // and never added to the unread counter. It is still flagged in the list unless it
            // belongs to the ticket currently open.
            if (_unreadState.IsTicketsActive)
            {
                if (SelectedTicket?.Id != snapshot.TicketId && _ticketsWithUnreadReplies.Add(snapshot.TicketId))
                {
                    needsFilterRefresh = true;
                }
                _readStateStore.MarkTicketRead(snapshot.TicketId, snapshot.Value);
            }
            else
            {
                // Once a snapshot is held in memory, any change to it counts as unread. On the
                // first sighting (startup, or a ticket new to the list), it is compared with the
                // persisted read snapshot instead, so replies already read in an earlier session
                // are not flagged again.
                var hasUnread = hasKnownSnapshot
                    ? !string.Equals(knownSnapshot, snapshot.Value, StringComparison.Ordinal)
                    : !string.Equals(_readStateStore.GetTicketReadSnapshot(snapshot.TicketId), snapshot.Value, StringComparison.Ordinal);
                if (countAsUnread && hasUnread)
                {
                    if (_ticketsWithUnreadReplies.Add(snapshot.TicketId))
                    {
                        needsFilterRefresh = true;
                    }
                    unreadCount++;
                }
            }
        }

        // The shared unread counter is bumped once per refresh with the total number of newly
        // unread tickets, not once per ticket.
        if (countAsUnread && unreadCount > 0)
        {
            _unreadState.AddTicketUnread(unreadCount);
        }

        if (needsFilterRefresh)
        {
            ApplyCurrentTicketFilter();
        }
    }

    private async Task<List<SupportTicketDto>> LoadAllTicketsAsync(CancellationToken cancellationToken)
    {
        var firstPage = await _ticketService.GetTicketsAsync(1, TicketPageSize, cancellationToken);
        var allTickets = new List<SupportTicketDto>(firstPage.Items);
        // One request is enough when the first page is empty or already holds every ticket (Total
        // ≤ item count).
        if (firstPage.Items.Count == 0 || firstPage.Total <= firstPage.Items.Count)
        {
            return allTickets;
        }

        // Pages are derived from the first page's Total. For example, Total 250 with a page size
        // of 100 gives ceil(2.5) = 3 pages, so pages 2 and 3 are fetched.
        var totalPages = (int)Math.Ceiling(firstPage.Total / (double)TicketPageSize);
        for (var page = 2; page <= totalPages; page++)
        {
            var pageResult = await _ticketService.GetTicketsAsync(page, TicketPageSize, cancellationToken);
            // An empty page ends the loop early, so a Total that shrinks between requests does not
            // cause pointless requests.
            if (pageResult.Items.Count == 0)
            {
                break;
            }

            allTickets.AddRange(pageResult.Items);
        }

        // Tickets can move between pages while paging if they are updated mid-load, so the same id
        // may appear twice. Only the most recently updated copy per EffectiveTicketId is kept.
        return allTickets
            .GroupBy(ticket => ticket.EffectiveTicketId)
            .Select(group => group
                .OrderByDescending(ticket => ticket.UpdatedAt ?? ticket.CreatedAt ?? DateTimeOffset.MinValue)
                .First())
            .ToList();
    }

    private void ApplyCurrentTicketFilter()
    {
        var filteredTickets = FilterTickets(_allTickets);
        ApplyTicketList(filteredTickets, _allTickets.Select(ticket => ticket.EffectiveTicketId));
        if (filteredTickets.Count > 0)
        {
            TicketListStatusText = string.Empty;
            return;
        }

        // The "not found" text appears only when tickets exist and a keyword is applied.
        TicketListStatusText = _allTickets.Count == 0
            ? "暂无历史工单"
            : string.IsNullOrWhiteSpace(_appliedTicketSearchKeyword)
                ? "暂无历史工单"
                : "未找到匹配的工单";
    }

    private List<SupportTicketDto> FilterTickets(IEnumerable<SupportTicketDto> tickets)
    {
        if (string.IsNullOrWhiteSpace(_appliedTicketSearchKeyword))
        {
            return [.. tickets];
        }

        return tickets
            .Where(ticket => MatchesTicketSearch(ticket, _appliedTicketSearchKeyword))
            .ToList();
    }

    private static bool MatchesTicketSearch(SupportTicketDto ticket, string keyword)
    {
        if (!string.IsNullOrWhiteSpace(ticket.Title) &&
            ticket.Title.Contains(keyword, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(ticket.TicketNo) &&
            ticket.TicketNo.Contains(keyword, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Tickets also match on their numeric id. For example, the keyword "12" matches ticket
        // 1234.
        return ticket.EffectiveTicketId.ToString().Contains(keyword, StringComparison.OrdinalIgnoreCase);
    }

    private void ClearUnreadReplyMarker(long ticketId)
    {
        if (ticketId <= 0)
        {
            return;
        }

        // The read snapshot is persisted whether or not the ticket was flagged. This covers
        // replies that arrived while the screen was active.
        if (_ticketReplySnapshots.TryGetValue(ticketId, out var snapshot) && !string.IsNullOrWhiteSpace(snapshot))
        {
            _readStateStore.MarkTicketRead(ticketId, snapshot);
        }

        // The list is only rebuilt when a marker was actually removed.
        if (!_ticketsWithUnreadReplies.Remove(ticketId))
        {
            return;
        }

        for (var index = 0; index < Tickets.Count; index++)
        {
            if (Tickets[index].Id != ticketId)
            {
                continue;
            }

            // A new item replaces the old one, so the collection raises a Replace notification and
            // the row re-renders without its unread badge. The list tag is taken from the status,
            // as MapTicketItem does.
            Tickets[index] = new SupportTicketItem
            {
                Id = Tickets[index].Id,
                Title = Tickets[index].Title,
                TicketNo = Tickets[index].TicketNo,
                StatusText = Tickets[index].StatusText,
                StatusKind = Tickets[index].StatusKind,
                ListTagText = Tickets[index].StatusText,
                ListTagKind = Tickets[index].StatusKind,
                HasUnreadReply = false,
                TimeText = Tickets[index].TimeText,
                UpdatedAtText = Tickets[index].UpdatedAtText
            };

            if (SelectedTicket?.Id == ticketId)
            {
                _ignoreSelectionChange = true;
                SelectedTicket = Tickets[index];
                _ignoreSelectionChange = false;
            }

            break;
        }
    }

    private async Task<TicketReplySnapshot> LoadTicketReplySnapshotAsync(
        long ticketId,
        SemaphoreSlim concurrencyLimiter,
        CancellationToken cancellationToken)
    {
        await concurrencyLimiter.WaitAsync(cancellationToken);
        try
        {
            var detail = await _ticketService.GetTicketAsync(ticketId, cancellationToken);
            var latestSupportReply = detail.Messages
                .Where(message => !message.IsInternal)
                .OrderByDescending(message => message.CreatedAt ?? DateTimeOffset.MinValue)
                .ThenByDescending(message => message.Id)
                .FirstOrDefault();

            if (latestSupportReply is null)
            {
                // A ticket with no visible messages succeeds with an empty snapshot. It is stored
                // but can never be unread, because empty values are skipped below.
                return new TicketReplySnapshot(ticketId, string.Empty, false, true);
            }

            var attachmentCount = latestSupportReply.AttachmentJson?.Files?.Count ?? 0;
            // The snapshot is a '|'-joined fingerprint of the latest visible message. A change to
            // its id, sender, timestamp, type, title, content or attachment count yields a new
            // value and is treated as a new reply. Edits to attachment contents that keep the same
            // count are not detected.
            var snapshot = string.Join(
                '|',
                latestSupportReply.Id,
                latestSupportReply.SenderType ?? string.Empty,
                latestSupportReply.CreatedAt?.ToString("O") ?? string.Empty,
                latestSupportReply.MessageType,
                latestSupportReply.Title ?? string.Empty,
                latestSupportReply.Content,
                attachmentCount);
            return new TicketReplySnapshot(
                ticketId,
                snapshot,
                !IsClientSender(latestSupportReply.SenderType),
                true);
        }
        catch (OperationCanceledException)
        {
            // Failed or cancelled loads report Success = false. The caller then leaves the
            // previous snapshot untouched, so a transient error neither clears nor raises an
            // unread flag.
            return new TicketReplySnapshot(ticketId, string.Empty, false, false);
        }
        catch
        {
            return new TicketReplySnapshot(ticketId, string.Empty, false, false);
        }
        finally
        {
            concurrencyLimiter.Release();
        }
    }

    private readonly record struct TicketReplySnapshot(
        long TicketId,
        string Value,
        bool IsLatestSupportReply,
        bool Success);

    private void StartTicketRefreshTimer()
    {
        // Background priority lets input and rendering run ahead of refresh ticks.
        _ticketRefreshTimer ??= new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = _ticketRefreshInterval
        };

        // Removing the handler before adding it keeps repeated InitializeAsync calls from
        // subscribing the tick handler more than once.
        _ticketRefreshTimer.Tick -= OnTicketRefreshTimerTick;
        _ticketRefreshTimer.Tick += OnTicketRefreshTimerTick;
        if (!_ticketRefreshTimer.IsEnabled)
        {
            _ticketRefreshTimer.Start();
        }
    }

    private void OnTicketRefreshTimerTick(object? sender, EventArgs e)
    {
        _ = RefreshTicketsInBackgroundAsync();
    }

    private async Task RefreshTicketsInBackgroundAsync()
    {
        // Background refresh is skipped while another refresh, a full load, a submit or a reply is
        // in progress. This keeps _allTickets and the detail view from being swapped under those
        // operations. The timer fires on the UI dispatcher, so this flag check needs no lock.
        if (_isBackgroundRefreshRunning || IsLoadingTickets || IsSubmitting || IsSendingReply)
        {
            return;
        }

        _isBackgroundRefreshRunning = true;
        try
        {
            _allTickets = await LoadAllTicketsAsync(CancellationToken.None);
            await RefreshTicketReplySnapshotsAsync(_allTickets, countAsUnread: true, CancellationToken.None);
            ApplyCurrentTicketFilter();

            // The detail is refreshed only when a ticket is open and no foreground detail load is
            // running. Otherwise the two would race to fill DetailMessages.
            if (IsDetailMode && SelectedTicket?.Id is { } selectedId && selectedId > 0L && !IsLoadingDetail)
            {
                await RefreshTicketDetailInBackgroundAsync(selectedId, CancellationToken.None);
            }
        }
        catch
        {
        }
        finally
        {
            _isBackgroundRefreshRunning = false;
        }
    }

    private async Task RefreshTicketDetailInBackgroundAsync(long ticketId, CancellationToken cancellationToken)
    {
        try
        {
            var detail = await _ticketService.GetTicketAsync(ticketId, cancellationToken);
            // This is re-checked after the await, because the user may have switched tickets or
            // gone back to the new-ticket form in the meantime. The response is then discarded.
            if (!IsDetailMode || SelectedTicket?.Id != ticketId)
            {
                return;
            }

            var refreshedTicket = MapTicketItem(detail);
            ReplaceTicketItem(refreshedTicket);
            _ignoreSelectionChange = true;
            SelectedTicket = refreshedTicket;
            _ignoreSelectionChange = false;

            DetailMessages.Clear();
            foreach (var message in MapTicketDetail(detail))
            {
                DetailMessages.Add(message);
            }

            DetailStatusText = DetailMessages.Count == 0 ? "暂无工单沟通记录" : string.Empty;
        }
        catch
        {
        }
    }

    private async Task<IReadOnlyList<SupportAttachmentFileDto>> UploadAttachmentsAsync(
        ObservableCollection<SupportAttachmentItem> attachments,
        string actionText,
        CancellationToken cancellationToken)
    {
        var uploadedFiles = new List<SupportAttachmentFileDto>();
        // ToList snapshots the collection, because progress updates during the awaits must not
        // disturb enumeration. Items with an UploadedFile are reused, which makes retries
        // incremental.
        foreach (var attachment in attachments.Where(item => !item.IsError).ToList())
        {
            if (attachment.UploadedFile is not null)
            {
                uploadedFiles.Add(attachment.UploadedFile);
                continue;
            }

            attachment.IsUploading = true;
            attachment.CanRemove = false;
            // Progress only jumps from 15 to 100. No real upload progress is reported.
            attachment.Progress = 15;
            attachment.StatusText = "上传中...";
            var uploadedFile = await _ticketService.UploadImageAttachmentAsync(attachment.LocalPath, cancellationToken);
            attachment.UploadedFile = uploadedFile;
            attachment.PreviewImagePath = NormalizeAttachmentUrl(uploadedFile.Url);
            attachment.IsUploading = false;
            attachment.Progress = 100;
            attachment.StatusText = "已上传";
            PrepareSupportAttachmentImages([attachment]);
            uploadedFiles.Add(uploadedFile);
        }

        foreach (var attachment in attachments.Where(item => item.UploadedFile is not null))
        {
            // Every uploaded item gets the final status, including ones reused from an earlier
            // attempt.
            attachment.StatusText = actionText == "提交" ? "已提交" : "已发送";
        }

        return uploadedFiles;
    }

    private void ResetFailedAttachments(ObservableCollection<SupportAttachmentItem> attachments)
    {
        // Only items that never finished uploading return to the pending, removable state.
        // Rejected items keep their error.
        foreach (var attachment in attachments.Where(item => item.UploadedFile is null && !item.IsError))
        {
            attachment.IsUploading = false;
            attachment.CanRemove = true;
            attachment.Progress = 0;
            attachment.StatusText = "待发送";
        }
    }

    private SupportAttachmentItem CreateLocalAttachmentItem(string filePath)
    {
        var item = new SupportAttachmentItem
        {
            LocalPath = filePath,
            PreviewImagePath = filePath,
            FileName = Path.GetFileName(filePath),
            Extension = GetDisplayExtension(filePath),
            StatusText = "待发送",
            CanRemove = true,
            CanView = true
        };

        try
        {
            var fileInfo = new FileInfo(filePath);
            item.SizeText = fileInfo.Exists ? FormatBytes(fileInfo.Length) : "0 KB";
            var validationMessage = ValidateImageFile(fileInfo);
            if (!string.IsNullOrWhiteSpace(validationMessage))
            {
                item.StatusText = validationMessage;
                item.IsError = true;
                item.CanView = false;
            }
        }
        catch (Exception ex)
        {
            item.StatusText = GetDisplayMessage(ex);
            item.IsError = true;
            item.CanView = false;
        }

        return item;
    }

    private static string? ValidateImageFile(FileInfo fileInfo)
    {
        if (!fileInfo.Exists)
        {
            return "文件不存在";
        }

        if (fileInfo.Length == 0)
        {
            return "图片不能为空";
        }

        // Extension matching is case-insensitive because ImageExtensions uses OrdinalIgnoreCase.
        if (!ImageExtensions.Contains(fileInfo.Extension))
        {
            return "仅支持图片文件";
        }

        if (fileInfo.Length > MaxImageBytes)
        {
            return "单张不能超过 5MB";
        }

        return null;
    }

    private bool HasUnsavedDraft()
    {
        // A chosen issue type alone counts as a draft that needs confirmation before leaving.
        return !string.IsNullOrWhiteSpace(NewTicketTitle)
               || !string.IsNullOrWhiteSpace(SelectedIssueType)
               || !string.IsNullOrWhiteSpace(NewTicketDescription)
               || NewTicketAttachments.Count > 0;
    }

    private bool HasReplyDraft()
    {
        return !string.IsNullOrWhiteSpace(ReplyTitle)
               || !string.IsNullOrWhiteSpace(ReplyContent)
               || ReplyAttachments.Count > 0;
    }

    private void ClearNewTicketDraft()
    {
        NewTicketTitle = string.Empty;
        SelectedIssueType = string.Empty;
        NewTicketDescription = string.Empty;
        NewTicketAttachments.Clear();
        NotifyCommandStates();
    }

    private string GetTicketType()
    {
        return SelectedIssueType switch
        {
            "运行库修复" => "runtime",
            "DLL 缺失" => "dll",
            "DirectX 修复" => "directx",
            "系统清理" => "system",
            _ => DefaultTicketType
        };
    }

    private string BuildReplyContent()
    {
        var title = ReplyTitle.Trim();
        var content = ReplyContent.Trim();
        if (!string.IsNullOrWhiteSpace(title) && !string.IsNullOrWhiteSpace(content))
        {
            // When both a title and content are given, they are combined into one labelled
            // two-line message. When only one is given, it is sent as is.
            return $"标题：{title}{Environment.NewLine}内容：{content}";
        }

        return string.IsNullOrWhiteSpace(content) ? title : content;
    }

    private void SetSubmitStatus(string text, string kind)
    {
        SubmitStatusText = text;
        SubmitStatusKind = kind;
    }

    private void SetReplyStatus(string text, string kind)
    {
        ReplyStatusText = text;
        ReplyStatusKind = kind;
    }

    private void OnAttachmentCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        NotifyCommandStates();
        OnPropertyChanged(nameof(ReplyComposerButtonText));
    }

    private void NotifyCommandStates()
    {
        SubmitTicketCommand.NotifyCanExecuteChanged();
        SendReplyCommand.NotifyCanExecuteChanged();
        AddAttachmentCommand.NotifyCanExecuteChanged();
    }

    private static bool IsClientSender(string? senderType)
    {
        return senderType is not null &&
               (senderType.Equals("client", StringComparison.OrdinalIgnoreCase)
                || senderType.Equals("user", StringComparison.OrdinalIgnoreCase)
                || senderType.Equals("device", StringComparison.OrdinalIgnoreCase));
    }

    private static string GetSenderTitle(bool isClient, bool isFirstClientMessage, string? senderName)
    {
        if (isClient)
        {
            return isFirstClientMessage ? "用户提交" : "用户补充";
        }

        return string.IsNullOrWhiteSpace(senderName) ? "客服回复" : senderName;
    }

    private static string GetMessageTitle(SupportTicketDto ticket, SupportTicketMessageDto message, bool isClient, bool isFirstClientMessage)
    {
        if (!string.IsNullOrWhiteSpace(message.Title))
        {
            return message.Title;
        }

        if (isFirstClientMessage && !string.IsNullOrWhiteSpace(ticket.Title))
        {
            return ticket.Title;
        }

        return isClient ? "补充说明" : "处理回复";
    }

    private static string GetStatusText(string? status)
    {
        // Known statuses map to three labels. Any other non-empty status is shown verbatim, and an
        // empty one reads as in progress.
        var value = status?.ToLowerInvariant();
        return value switch
        {
            "open" or "pending" or "processing" or "in_progress" => "处理中",
            "replied" or "answered" or "resolved" => "已回复",
            "done" or "closed" => "已关闭",
            _ when IsWaitingUserStatus(value) => "已回复",
            _ => string.IsNullOrWhiteSpace(status) ? "处理中" : status
        };
    }

    private static string GetStatusKind(string? status)
    {
        var value = status?.ToLowerInvariant();
        return value switch
        {
            "answered" or "replied" or "resolved" => "Done",
            "closed" or "done" => "Closed",
            _ when IsWaitingUserStatus(value) => "Done",
            _ => "Pending"
        };
    }

    private static bool IsWaitingUserStatus(string? status)
    {
        if (string.IsNullOrWhiteSpace(status))
        {
            return false;
        }

        return status.Contains("待用户回复", StringComparison.Ordinal) ||
               status.Contains("待客户回复", StringComparison.Ordinal) ||
               status.Contains("waiting_user", StringComparison.Ordinal) ||
               status.Contains("waiting_customer", StringComparison.Ordinal) ||
               status.Contains("waiting_client", StringComparison.Ordinal) ||
               status.Contains("awaiting_user", StringComparison.Ordinal) ||
               status.Contains("awaiting_customer", StringComparison.Ordinal) ||
               status.Contains("awaiting_client", StringComparison.Ordinal);
    }

    private static string FormatListTime(DateTimeOffset? time)
    {
        return time?.ToLocalTime().ToString("MM-dd HH:mm") ?? "--";
    }

    private static string FormatFullTime(DateTimeOffset? time)
    {
        return time?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "--";
    }

    /// <summary>
    /// Examples: 100 bytes gives "1 KB" because of the 1 KB floor; 1536 gives "1.5 KB"; 2621440
    /// gives "2.5 MB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes <= 0)
        {
            return "0 KB";
        }

        if (bytes >= 1024 * 1024)
        {
            return $"{bytes / 1024.0 / 1024.0:0.##} MB";
        }

        return $"{Math.Max(1, bytes / 1024.0):0.#} KB";
    }

    private static string GetDisplayExtension(string pathOrName)
    {
        var extension = Path.GetExtension(pathOrName);
        return string.IsNullOrWhiteSpace(extension) ? "IMG" : extension.TrimStart('.').ToUpperInvariant();
    }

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

        // A MIME type is the last fallback. For example, "image/png" gives "PNG".
        return fileType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
            ? fileType["image/".Length..].ToUpperInvariant()
            : extension;
    }

    private static string BuildValidationMessage(IReadOnlyList<string> invalidMessages)
    {
        // At most three file errors are listed, and the rest are summarised as a count. For
        // example, five errors show three plus "另有 2 个".
        var visibleMessages = invalidMessages.Take(3).ToList();
        var message = string.Join("；", visibleMessages);
        if (invalidMessages.Count > visibleMessages.Count)
        {
            message += $"；另有 {invalidMessages.Count - visibleMessages.Count} 个文件未通过校验";
        }

        return message;
    }

    private static string GetDisplayMessage(Exception exception)
    {
        if (exception is SupportConversationApiException apiException && !string.IsNullOrWhiteSpace(apiException.RequestId))
        {
            return $"{apiException.Message}（RequestId: {apiException.RequestId}）";
        }

        return string.IsNullOrWhiteSpace(exception.Message) ? exception.GetType().Name : exception.Message;
    }

    private static Task OnUiAsync(Action action)
    {
        // With no application dispatcher, or when already on the UI thread, the action runs
        // inline.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }

        return dispatcher.InvokeAsync(action).Task;
    }
}
