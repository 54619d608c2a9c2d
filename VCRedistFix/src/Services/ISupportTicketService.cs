/*
 * Declares the ticket calls of the support centre: a 1-based page of tickets, one ticket with its
 * messages, and creating a ticket. Also adding a message and uploading images.
 */
namespace VCRedistFix.Services;

/// <summary>
/// 问题工单：分页列表、详情（含消息）、创建、补充消息和图片上传。
/// </summary>
public interface ISupportTicketService
{
    /// <summary>
    /// Pages are 1-based.
    /// </summary>
    Task<SupportTicketPageDto> GetTicketsAsync(int page, int pageSize, CancellationToken cancellationToken);

    /// <summary>
    /// The ticket with its messages.
    /// </summary>
    Task<SupportTicketDto> GetTicketAsync(long ticketId, CancellationToken cancellationToken);

    Task<SupportTicketDto> CreateTicketAsync(string ticketType, string title, string content, CancellationToken cancellationToken);

    /// <summary>
    /// attachments takes the same DTO type that UploadImageAttachmentAsync returns, so images are
    /// uploaded first and their results are passed here.
    /// </summary>
    Task<SupportTicketMessageDto> SendMessageAsync(
        long ticketId,
        string content,
        IReadOnlyList<SupportAttachmentFileDto> attachments,
        CancellationToken cancellationToken);

    Task<SupportAttachmentFileDto> UploadImageAttachmentAsync(string filePath, CancellationToken cancellationToken);
}
