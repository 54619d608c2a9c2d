/*
 * Holds display data for support tickets: list rows whose values are fixed once created, and
 * conversation entries whose attachments collection tells bindings when HasAttachments changes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VCRedistFix.ViewModels;

public sealed class SupportTicketItem
{
    public long Id { get; init; }
    public string Title { get; init; } = string.Empty;
    public string TicketNo { get; init; } = string.Empty;
    public string StatusText { get; init; } = string.Empty;

    public string StatusKind { get; init; } = string.Empty;

    public string ListTagText { get; init; } = string.Empty;

    public string ListTagKind { get; init; } = string.Empty;

    public string TimeText { get; init; } = string.Empty;
    public string UpdatedAtText { get; init; } = string.Empty;
    public bool HasUnreadReply { get; init; }
}

/// <summary>
/// ObservableObject supplies OnPropertyChanged, used here to announce HasAttachments; the other
/// properties are set once at initialization.
/// </summary>
public sealed class SupportTicketConversationItem : ObservableObject
{
    public string Kind { get; init; } = string.Empty;
    public string SenderTitle { get; init; } = string.Empty;
    public string TimeText { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Content { get; init; } = string.Empty;
    public ObservableCollection<SupportAttachmentItem> Attachments { get; } = [];

    public SupportTicketConversationItem()
    {
        // HasAttachments is computed from the count, so without this handler bindings would not
        // refresh when attachments are added or removed after construction.
        Attachments.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasAttachments));
    }

    public bool HasAttachments => Attachments.Count > 0;
}
