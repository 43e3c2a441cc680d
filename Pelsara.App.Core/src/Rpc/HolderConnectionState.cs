/*
 * The three holder connection states, from disconnected through connecting to connected.
 */
namespace Pelsara.App.Rpc;

public enum HolderConnectionState
{
    Disconnected,
    Connecting,
    Connected
}
