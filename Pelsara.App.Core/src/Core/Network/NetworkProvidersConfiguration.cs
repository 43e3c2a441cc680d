/*
 * Network provider settings: an east-west network string, the provider array, and a built-in YAML
 * default.
 */
using YamlDotNet.Serialization;

namespace Pelsara.App.Core.Network;

public class NetworkProvidersConfiguration
{
    public string EastWestNetwork { get; set; }
    public NetworkProvider[] NetworkProviders { get; set; }

/// <summary>
/// Default YAML: one nat_overlay provider on bridge br-nat with a single /22 subnet and a single IP
/// pool.
/// </summary>
public const string DefaultConfig =
    """
    network_providers:
    - name: default
      type: nat_overlay
      bridge_name: br-nat
      subnets:
      - name: default
        network: 10.249.248.0/22
        gateway: 10.249.248.1
        ip_pools:
        - name: default
          first_ip: 10.249.248.10
          next_ip: 10.249.248.10
          last_ip: 10.249.251.241
    """;

}
