/*
 * Named IP pool, with its first, next and last addresses held as strings.
 */
namespace Pelsara.App.Core.Network;

public class NetworkProviderIpPool
{
    public string Name { get; set; }
    public string FirstIp { get; set; }
    public string NextIp { get; set; }
    public string LastIp { get; set; }
}
