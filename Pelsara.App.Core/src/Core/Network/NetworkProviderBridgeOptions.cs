/*
 * Optional bridge settings for a network provider; every property is nullable, so any of them can
 * be left unset.
 */
namespace Pelsara.App.Core.Network;

public class NetworkProviderBridgeOptions
{
    public int? BridgeVlan { get; set; }
    public BridgeVlanMode? VlanMode { get; set; }
    public BridgeHostIpMode? DefaultIpMode { get; set; }
    public BondMode? BondMode { get; set; }
}
