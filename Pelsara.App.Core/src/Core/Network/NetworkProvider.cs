/*
 * Holds one network provider's settings as plain settable properties; the validator decides which
 * optional ones a Type needs, such as BridgeName for overlays and SwitchName for Flat.
 */
namespace Pelsara.App.Core.Network;

public class NetworkProvider
{
    public string Name { get; set; }
    public NetworkProviderType Type { get; set; }
    public string? BridgeName { get; set; }
    public string? SwitchName { get; set; }
    public string[]? Adapters { get; set; }
    public NetworkProviderSubnet[]? Subnets { get; set; }
    public NetworkProviderBridgeOptions? BridgeOptions { get; set; }
}
