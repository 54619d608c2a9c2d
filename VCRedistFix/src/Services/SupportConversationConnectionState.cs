/*
 * Six connection states, numbered 0 (Disconnected) through 5 (Faulted) by default.
 */
namespace VCRedistFix.Services;

public enum SupportConversationConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Reconnecting,
    Closed,
    Faulted
}
