/*
 * Checks a whole providers configuration in one pass and collects every issue in a list instead of
 * stopping at the first. Each issue carries a path built from the array indexes, such as
 * network_providers[1].subnets[0].gateway. The per-provider loop hands subnets to ValidateSubnet
 * and names to TryName. Both get the same Issue callback, so they append to the shared list. Only
 * after all checks does the list decide between Success, which carries the unchanged config, and
 * Fail, which carries all issues.
 */
using System.Numerics;
using Dbosoft.Functional.Validations;
using LanguageExt;
using static LanguageExt.Prelude;
using static Pelsara.App.Core.Network.NetworkPrelude;

namespace Pelsara.App.Core.Network;

/// <summary>
/// Checks a network providers configuration; every issue found is reported, with the YAML path of
/// the value as its member.
/// </summary>
public static class NetworkProvidersConfigValidations
{
    public static Validation<ValidationIssue, NetworkProvidersConfiguration> ValidateNetworkProvidersConfig(
        NetworkProvidersConfiguration config)
    {
        var issues = new List<ValidationIssue>();
        // Passed to the helpers as an Action, so every check writes into this one list.
        void Issue(string member, string message) => issues.Add(new ValidationIssue(member, message));

        // A null or empty east-west network is allowed; only a given value must parse.
        if (!string.IsNullOrEmpty(config.EastWestNetwork) && parseIPNetwork2(config.EastWestNetwork).IsNone)
            Issue("east_west_network", $"'{config.EastWestNetwork}' is not a valid network.");

        // A null array counts as empty, so it yields the single "required" issue rather than an
        // exception.
        var providers = config.NetworkProviders ?? [];
        if (providers.Length == 0)
            Issue("network_providers", "At least one network provider is required.");
        if (providers.Length > PelsaraConstants.Limits.MaxNetworkProviders)
            Issue("network_providers",
                $"At most {PelsaraConstants.Limits.MaxNetworkProviders} network providers are allowed.");
        // Skipped when the list is empty, so an empty config is not reported twice for the same
        // cause.
        if (providers.Length > 0 && providers.All(p => p.Name != PelsaraConstants.DefaultProviderName))
            Issue("network_providers",
                $"A network provider named '{PelsaraConstants.DefaultProviderName}' is required.");

        for (var i = 0; i < providers.Length; i++)
        {
            var provider = providers[i];
            var path = $"network_providers[{i}]";

            // A name is checked by constructing its type. An ArgumentException message becomes the
            // issue, and any other exception propagates.
            TryName(() => new NetworkProviderName(provider.Name), $"{path}.name", Issue);
            // Only earlier entries are compared, so each repeat is reported at its own index. For
            // names a, b, a, only network_providers[2].name gets the issue. The comparison is
            // ordinal and case-sensitive.
            if (providers.Take(i).Any(p => p.Name == provider.Name))
                Issue($"{path}.name", $"The name '{provider.Name}' is used more than once.");

            if (provider.Type is NetworkProviderType.NatOverlay or NetworkProviderType.Overlay)
            {
                if (string.IsNullOrEmpty(provider.BridgeName))
                    Issue($"{path}.bridge_name", "A bridge name is required for an overlay provider.");
                else
                    TryName(() => new BridgeName(provider.BridgeName), $"{path}.bridge_name", Issue);
            }

            // Only the presence of the switch name is checked, not its form.
            if (provider.Type == NetworkProviderType.Flat && string.IsNullOrEmpty(provider.SwitchName))
                Issue($"{path}.switch_name", "A switch name is required for a flat provider.");

            var subnets = provider.Subnets ?? [];
            // Other provider types may have no subnets at all, but any subnets they list are still
            // checked below.
            if (provider.Type == NetworkProviderType.NatOverlay && subnets.Length == 0)
                Issue($"{path}.subnets", "At least one subnet is required for a nat_overlay provider.");

            for (var j = 0; j < subnets.Length; j++)
                ValidateSubnet(subnets[j], $"{path}.subnets[{j}]", Issue);
        }

        // On success the same config object is returned, unchanged.
        return issues.Count == 0
            ? Success<ValidationIssue, NetworkProvidersConfiguration>(config)
            : Fail<ValidationIssue, NetworkProvidersConfiguration>(issues.ToSeq());
    }

    private static void ValidateSubnet(NetworkProviderSubnet subnet, string path, Action<string, string> issue)
    {
        // A null network is parsed as an empty string and fails. When the network is invalid, the
        // gateway and pools are skipped, because containment cannot be tested, so fixing the
        // network can bring new issues to light.
        if (parseIPNetwork2(subnet.Network ?? "").Case is not IPNetwork2 net)
        {
            issue($"{path}.network", $"'{subnet.Network}' is not a valid network.");
            return;
        }

        // Reports at most one issue per address, either that it does not parse or that it lies
        // outside net. A null address shows as '' in the message.
        void InNetwork(string? ip, string member)
        {
            if (!IPAddress.TryParse(ip, out var address))
                issue(member, $"'{ip}' is not a valid IP address.");
            else if (!net.Contains(address))
                issue(member, $"'{ip}' is not in the network {net}.");
        }

        InNetwork(subnet.Gateway, $"{path}.gateway");

        // A null pool array is treated as no pools.
        var pools = subnet.IpPools ?? [];
        for (var k = 0; k < pools.Length; k++)
        {
            var pool = pools[k];
            var poolPath = $"{path}.ip_pools[{k}]";
            InNetwork(pool.FirstIp, $"{poolPath}.first_ip");
            InNetwork(pool.NextIp, $"{poolPath}.next_ip");
            InNetwork(pool.LastIp, $"{poolPath}.last_ip");

            if (IPAddress.TryParse(pool.FirstIp, out var first) && IPAddress.TryParse(pool.NextIp, out var next)
                && IPAddress.TryParse(pool.LastIp, out var last)
                && !(Compare(first, next) <= 0 && Compare(next, last) <= 0))
                issue(poolPath, "The addresses must be ordered first_ip <= next_ip <= last_ip.");
        }
    }

    private static void TryName(Action create, string member, Action<string, string> issue)
    {
        try
        {
            create();
        }
        catch (ArgumentException ex)
        {
            issue(member, ex.Message);
        }
    }

    private static int Compare(IPAddress a, IPAddress b)
        => new BigInteger(a.GetAddressBytes(), true, true).CompareTo(new BigInteger(b.GetAddressBytes(), true, true));
}
