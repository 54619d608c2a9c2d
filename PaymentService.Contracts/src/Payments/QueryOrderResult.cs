/*
 * Reports an order's state: amount, payment channel and QR data, order and license status, expiry
 * and paid times, and two flags for next steps.
 */
using System;

namespace PaymentService.Contracts.Payments;

public sealed class QueryOrderResult
{
    public string OrderNo { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "ScanCode", the same default as CreateOrderResult.
    /// </summary>
    public string PayMethod { get; set; } = "ScanCode";
    public decimal Amount { get; set; }
    public string? PayChannel { get; set; }
    public string? QrContent { get; set; }
    public string? QrCodeUrl { get; set; }
    public string Status { get; set; } = string.Empty;
    public string LicenseStatus { get; set; } = string.Empty;
    public string? ChannelOrderNo { get; set; }
    public DateTimeOffset? ExpireTime { get; set; }
    /// <summary>
    /// Null when no paid time is set, as ExpireTime is when no expiry is set.
    /// </summary>
    public DateTimeOffset? PaidTime { get; set; }
    public bool CanContinuePay { get; set; }
    public bool CanIssueLicense { get; set; }
}
