/*
 * Three VLAN modes for a bridge: access, native untagged, native tagged.
 */
namespace Pelsara.App.Core.Network;

public enum BridgeVlanMode
{
    Access,
    NativeUntagged,
    NativeTagged
}
