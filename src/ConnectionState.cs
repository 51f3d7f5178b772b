/*
 * Lists connection states from disconnected through authenticated, plus reconnecting and failed.
 */
namespace Calbemex;

public enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Authenticating,
    Authenticated,
    Reconnecting,
    Failed
}
