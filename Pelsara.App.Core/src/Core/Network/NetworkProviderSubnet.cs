/*
 * Holds a subnet's network, gateway and pools; the validator requires addresses inside Network.
 */
namespace Pelsara.App.Core.Network;

public class NetworkProviderSubnet
{
    public string Name { get; set; }
    public string? Network { get; set; }
    public string Gateway { get; set; }
    public NetworkProviderIpPool[] IpPools { get; set; }
}
