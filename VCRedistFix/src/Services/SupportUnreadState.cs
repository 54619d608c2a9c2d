using CommunityToolkit.Mvvm.ComponentModel;

namespace VCRedistFix.Services;

/// <summary>
/// 客服未读计数：一个实例由主窗口、在线客服页和工单页共用。
/// The counts are not persisted; the pages recount them at start from the read-state store.
/// </summary>
public sealed partial class SupportUnreadState : ObservableObject
{
    [ObservableProperty]
    private int _chatUnreadCount;

    [ObservableProperty]
    private int _ticketUnreadCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsChatActive))]
    [NotifyPropertyChangedFor(nameof(IsTicketsActive))]
    private string _activeView = string.Empty;

    /// <summary>
    /// While the chat page is shown, new support messages count as read.
    /// </summary>
    public bool IsChatActive => ActiveView == "SupportChat";

    /// <summary>
    /// While the tickets page is shown, new ticket replies count as read.
    /// </summary>
    public bool IsTicketsActive => ActiveView == "SupportTickets";

    public void SetActiveView(string viewName)
    {
        ActiveView = viewName;
    }

    public void AddChatUnread()
    {
        ChatUnreadCount++;
    }

    public void MarkChatRead()
    {
        ChatUnreadCount = 0;
    }

    public void AddTicketUnread(int count)
    {
        TicketUnreadCount += count;
    }

    public void MarkTicketsRead()
    {
        TicketUnreadCount = 0;
    }
}
