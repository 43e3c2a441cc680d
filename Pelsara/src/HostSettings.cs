/*
 * Holds three default path and network strings, settable only during object initialization.
 */
namespace Pelsara;

public class HostSettings
{
    public string DefaultDataPath { get; init; }
    public string DefaultVirtualHardDiskPath { get; init; }
    public string DefaultNetwork { get; init; }

}
