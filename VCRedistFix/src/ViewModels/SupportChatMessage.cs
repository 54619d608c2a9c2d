/*
 * Holds one support chat entry as a bindable view model whose generated properties raise change
 * notifications. The Has flags are computed on each read, so every source they depend on must
 * announce them: text, error and status do so through generated notifications, and the attachment
 * collection through a handler set in the constructor.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VCRedistFix.ViewModels;

public sealed partial class SupportChatMessage : ObservableObject
{
    public ObservableCollection<SupportAttachmentItem> Attachments { get; } = new();

    [ObservableProperty]
    private bool _isFromUser;

    [ObservableProperty]
    private string _senderName = string.Empty;

    [ObservableProperty]
    private string _timeText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasText))]
    [NotifyPropertyChangedFor(nameof(HasBubbleContent))]
    private string _text = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    [NotifyPropertyChangedFor(nameof(HasBubbleContent))]
    private string _errorText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatus))]
    [NotifyPropertyChangedFor(nameof(HasBubbleContent))]
    private string _statusText = string.Empty;

    [ObservableProperty]
    private bool _isPending;

    [ObservableProperty]
    private bool _canRetry;

    public SupportChatMessage()
    {
        // Attachments has no setter, so one subscription covers the message's lifetime; without
        // it, adding or removing an attachment would leave HasAttachments and HasBubbleContent
        // stale in bindings.
        Attachments.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasAttachments));
            OnPropertyChanged(nameof(HasBubbleContent));
        };
    }

    public long? MessageId { get; set; }

    public string MessageType { get; set; } = "text";

    public DateTimeOffset? CreatedAt { get; set; }

    public string RetryText { get; set; } = string.Empty;

    public IReadOnlyList<string> RetryImagePaths { get; set; } = Array.Empty<string>();

    public bool HasText => !string.IsNullOrWhiteSpace(Text);

    public bool HasError => !string.IsNullOrWhiteSpace(ErrorText);

    public bool HasStatus => !string.IsNullOrWhiteSpace(StatusText);

    /// <summary>
    /// A message whose Text is only spaces, with no error, status or attachments, yields false.
    /// </summary>
    public bool HasBubbleContent => HasText || HasError || HasStatus || HasAttachments;

    public bool HasAttachments => Attachments.Count > 0;
}
