/*
 * Returns a new client session: app and product codes, a client token, a session secret and when
 * the session expires.
 */
using System;

namespace PaymentService.Contracts.Sessions;

public sealed class InitializeClientSessionResult
{
    public string AppCode { get; set; } = string.Empty;

    public string ProductCode { get; set; } = string.Empty;

    public string ClientToken { get; set; } = string.Empty;

    public string SessionSecret { get; set; } = string.Empty;

    /// <summary>
    /// A DateTimeOffset, so the expiry keeps its offset.
    /// </summary>
    public DateTimeOffset ExpiresAt { get; set; }
}
