/*
 * Whether the bridge host gets no IP address or one by DHCP.
 */
namespace Pelsara.App.Core.Network;

public enum BridgeHostIpMode
{
    Disabled,
    Dhcp
}
