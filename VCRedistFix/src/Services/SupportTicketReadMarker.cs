namespace VCRedistFix.Services;

/// <summary>
/// A ticket and the fingerprint of its latest visible message at the time it was read.
/// </summary>
public sealed record SupportTicketReadMarker(long TicketId, string Snapshot);
