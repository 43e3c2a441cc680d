/*
 * Wraps IPNetwork2 parsing in LanguageExt Option: a successful TryParse yields the parsed network,
 * which converts implicitly to Some, and a failed one yields None.
 */
using LanguageExt;
using static LanguageExt.Prelude;

namespace Pelsara.App.Core.Network;

public static class NetworkPrelude
{
    public static Option<IPNetwork2> parseIPNetwork2(string network)
    {
        return IPNetwork2.TryParse(network, out var parsedNetwork)
            ? parsedNetwork
            : None;
    }

    /// <summary>
    /// Same as the single-string form, but takes the address and netmask as separate strings.
    /// </summary>
    public static Option<IPNetwork2> parseIPNetwork2(string ipAddress, string netmask)
    {
        return IPNetwork2.TryParse(ipAddress, netmask, out var parsedNetwork)
            ? parsedNetwork
            : None;
    }

}
