/*
 * Runs a PowerShell script through IPowershellScriptHost that reports physical adapters, Hyper-V
 * switches and the default route, then parses its tab-separated output lines into a
 * HostNetworkInfo. Each adapter and the default route have their IPv4 address and prefix length
 * reduced to a network CIDR by ToNetworkCidr. If running or parsing throws, the error is logged at
 * debug level and whatever was collected up to that point is still returned, with adapters and
 * switches sorted by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Pelsara.App.ViewModels.ViewData.Installations;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.Services;

public class HostNetworkInfoService : IHostNetworkInfoService
{
    private readonly IPowershellScriptHost _scriptHost;
    private readonly ILogger<HostNetworkInfoService> _logger;

    // Emits tab-separated, prefix-tagged lines: 'A' for each physical adapter, 'S' for each Hyper-V
    // switch and 'H' for the address and gateway of the default route.
    private const string Script = @"Get-NetAdapter -Physical | ForEach-Object {
  $ip = Get-NetIPAddress -InterfaceIndex $_.ifIndex -AddressFamily IPv4 -ErrorAction SilentlyContinue | Where-Object PrefixOrigin -ne 'WellKnown' | Select-Object -First 1
  $gw = (Get-NetRoute -InterfaceIndex $_.ifIndex -DestinationPrefix '0.0.0.0/0' -ErrorAction SilentlyContinue | Where-Object NextHop -ne '0.0.0.0' | Select-Object -First 1).NextHop
  $addr = if ($ip) { $ip.IPAddress } else { '' }
  $prefix = if ($ip) { $ip.PrefixLength } else { '' }
  'A' + [char]9 + $_.Name + [char]9 + $_.PhysicalMediaType + [char]9 + $_.Status + [char]9 + $addr + [char]9 + $prefix + [char]9 + $gw
}
try { Get-VMSwitch | ForEach-Object { 'S' + [char]9 + $_.Name } } catch { }
$def = Get-NetRoute -DestinationPrefix '0.0.0.0/0' -ErrorAction SilentlyContinue | Where-Object NextHop -ne '0.0.0.0' | Sort-Object RouteMetric | Select-Object -First 1
if ($def) {
  $hip = Get-NetIPAddress -InterfaceIndex $def.ifIndex -AddressFamily IPv4 -ErrorAction SilentlyContinue | Where-Object PrefixOrigin -ne 'WellKnown' | Select-Object -First 1
  if ($hip) { 'H' + [char]9 + $hip.IPAddress + [char]9 + $hip.PrefixLength + [char]9 + $def.NextHop }
}";

    private const string OverlaySwitchName = "pelsara_overlay";

    public HostNetworkInfoService(IPowershellScriptHost scriptHost, ILogger<HostNetworkInfoService> logger)
    {
        _scriptHost = scriptHost;
        _logger = logger;
    }

    public async Task<HostNetworkInfo> GetHostNetworkInfo(CancellationToken cancellationToken)
    {
        var adapters = new List<HostAdapter>();
        var switches = new List<HyperVSwitch>();
        // These stay null when the script emits no usable 'H' line; if several such lines arrived,
        // the last one would win.
        string? primaryNetwork = null, primaryGateway = null;

        try
        {
            // The script takes no parameters and its stream messages are discarded by the no-op
            // callback; only the output records are parsed below.
            var output = await _scriptHost.RunScript(Script, new Dictionary<string, object>(), _ => { }, cancellationToken);
            foreach (var record in output)
            {
                var line = record?.ToString();
                if (string.IsNullOrWhiteSpace(line)) continue;

                // Fields are positional, and trailing fields may be missing (for example an
                // adapter with no gateway), so each one after the name falls back to an empty
                // string.
                var fields = line.Split('\t');
                if (fields.Length >= 2 && fields[0] == "A")
                {
                    var name = fields[1];
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    var media = fields.Length > 2 ? fields[2] : "";
                    var status = fields.Length > 3 ? fields[3] : "";
                    var address = fields.Length > 4 ? fields[4] : "";
                    var prefixText = fields.Length > 5 ? fields[5] : "";
                    var gateway = fields.Length > 6 ? fields[6] : "";

                    // Any media type containing "802.11" counts as wifi; every other value,
                    // including an empty one, is treated as ethernet.
                    var medium = media.Contains("802.11", StringComparison.OrdinalIgnoreCase) ? "wifi" : "ethernet";

                    string? network = null;
                    // An adapter with no IPv4 address or a non-numeric prefix is still listed,
                    // just with a null network.
                    if (!string.IsNullOrWhiteSpace(address) && int.TryParse(prefixText, out var prefix))
                        network = ToNetworkCidr(address, prefix);

                    adapters.Add(new HostAdapter(
                        name,
                        medium,
                        string.Equals(status, "Up", StringComparison.OrdinalIgnoreCase),
                        network,
                        string.IsNullOrWhiteSpace(gateway) ? null : gateway));
                }
                else if (fields.Length >= 2 && fields[0] == "S")
                {
                    var name = fields[1];
                    // The overlay switch is left out of the list, matched case-insensitively.
                    if (string.IsNullOrWhiteSpace(name) || string.Equals(name, OverlaySwitchName, StringComparison.OrdinalIgnoreCase))
                        continue;
                    switches.Add(new HyperVSwitch(name));
                }
                else if (fields.Length >= 4 && fields[0] == "H")
                {
                    if (string.IsNullOrWhiteSpace(fields[1])) continue;
                    if (!int.TryParse(fields[2], out var prefix)) continue;
                    primaryNetwork = ToNetworkCidr(fields[1], prefix);
                    primaryGateway = string.IsNullOrWhiteSpace(fields[3]) ? null : fields[3];
                }
            }
        }
        catch (Exception e)
        {
            // This also catches OperationCanceledException, so cancellation returns a partial
            // result instead of throwing.
            _logger.LogDebug(e, "Failed to enumerate host network info");
        }

        // Case-insensitive ordinal sorting gives a stable order regardless of the order the script
        // enumerated things.
        return new HostNetworkInfo(
            adapters.OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase).ToArray(),
            switches.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToArray(),
            primaryNetwork,
            primaryGateway);
    }

    /// <summary>
    /// Turns an IPv4 address + prefix length into a network CIDR, e.g. 192.168.123.31/24 → 192.168.123.0/24.
    /// </summary>
    private static string? ToNetworkCidr(string ip, int prefix)
    {
        // Prefixes outside 0–32 return null, and so does any address that is not IPv4.
        if (prefix < 0 || prefix > 32) return null;
        if (!IPAddress.TryParse(ip, out var addr) || addr.AddressFamily != AddressFamily.InterNetwork) return null;

        var bytes = addr.GetAddressBytes();
        var value = (bytes[0] << 24) | (bytes[1] << 16) | (bytes[2] << 8) | bytes[3];
        // Prefix 0 is handled separately because C# masks a 32-bit shift count to 0, which would
        // leave all ones; /24 gives 0xFFFFFF00.
        var mask = prefix == 0 ? 0u : 0xFFFFFFFFu << (32 - prefix);
        var network = (uint)value & mask;

        return $"{(network >> 24) & 0xFF}.{(network >> 16) & 0xFF}.{(network >> 8) & 0xFF}.{network & 0xFF}/{prefix}";
    }
}
