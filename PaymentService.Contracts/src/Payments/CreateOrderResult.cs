/*
 * Returns a created order: its number, amount, pay channel, QR content to scan, status and expiry.
 */
using System;

namespace PaymentService.Contracts.Payments;

public sealed class CreateOrderResult
{
    public string OrderNo { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "ScanCode", matching the QR content this result carries.
    /// </summary>
    public string PayMethod { get; set; } = "ScanCode";
    public string PayChannel { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string QrContent { get; set; } = string.Empty;
    /// <summary>
    /// Optional, whereas QrContent defaults to an empty string.
    /// </summary>
    public string? QrCodeUrl { get; set; }
    public string Status { get; set; } = string.Empty;
    public string? ChannelOrderNo { get; set; }
    public DateTimeOffset ExpireTime { get; set; }
}
