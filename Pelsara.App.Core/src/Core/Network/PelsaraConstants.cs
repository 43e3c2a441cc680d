/*
 * Internal shared defaults: the default network, provider, subnet and IP pool names are all
 * "default", and Limits holds MaxNetworkProviders, set to 100.
 */
namespace Pelsara.App.Core.Network;

internal static class PelsaraConstants
{
    public static readonly string DefaultNetworkName = "default";
    public static readonly string DefaultProviderName = "default";
    public static readonly string DefaultSubnetName = "default";
    public static readonly string DefaultIpPoolName = "default";

    public static class Limits
    {
        public static readonly int MaxNetworkProviders = 100;
    }
}
