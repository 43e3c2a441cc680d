/*
 * Checks how HostNetworkInfoService turns the tab-separated lines of its PowerShell script into
 * adapters, Hyper-V switches and the primary network. ScriptOutput returns fixed lines, or a set
 * exception, from RunScript. Read builds the service around it and reads the info once. Lines
 * tagged A give an adapter, S a switch, and H the primary address, prefix length and gateway;
 * other lines and non-string items are skipped.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Pelsara.App.Services;
using Pelsara.App.ViewModels.ViewData.Installations;

namespace Pelsara.Tests.AppHost;

/// <summary>The PowerShell host as the network script would answer it: its output lines, or a failure.</summary>
sealed class ScriptOutput(params object?[] lines) : IPowershellScriptHost
{
    /// <summary>
    /// When set, RunScript fails with this exception instead of returning the lines.
    /// </summary>
    public Exception? Failure;

    public Task<object[]> RunScript(string script, Dictionary<string, object> parameters,
        Action<InstallationMessage> reportProgress, CancellationToken cancellationToken) =>
        Failure is null ? Task.FromResult<object[]>(lines!) : Task.FromException<object[]>(Failure);
}

public class HostNetworkTests
{
    private static Task<HostNetworkInfo> Read(ScriptOutput output) =>
        new HostNetworkInfoService(output, NullLogger<HostNetworkInfoService>.Instance).GetHostNetworkInfo(CancellationToken.None);

    [Fact]
    public async Task Adapters_switches_and_the_primary_network_come_from_the_script_lines()
    {
        // A blank adapter name is dropped, but 'A\tUSB' still yields an ethernet adapter marked
        // down, and 'up' counts as up in any case. A non-numeric prefix gives no network. Switch
        // names equal to pelsara_overlay in any case are left out, and empty, null, non-string and
        // unknown-tag lines are ignored.
        var info = await Read(new ScriptOutput(
            "A\tWi-Fi\tNative 802.11\tUp\t192.168.123.31\t24\t192.168.123.1",
            "A\tEthernet 2\t\tDisconnected\t\t\t",
            "A\tLAN\t802.3\tup\t10.0.0.5\tx\t",
            "A\t \t802.3\tUp", "A\tUSB", "S\tpelsara_overlay", "S\tPELSARA_OVERLAY", "S\tDefault Switch", "S\tbridge",
            "S\t", "X\tother", "", null, 42,
            "H\t192.168.123.31\t24\t192.168.123.1"));

        // Adapters come back sorted by name. Wi-Fi, described as Native 802.11, is typed wifi and
        // the rest ethernet.
        Assert.Equal([
            new HostAdapter("Ethernet 2", "ethernet", false, null, null),
            new HostAdapter("LAN", "ethernet", true, null, null),
            new HostAdapter("USB", "ethernet", false, null, null),
            new HostAdapter("Wi-Fi", "wifi", true, "192.168.123.0/24", "192.168.123.1"),
        ], info.Adapters);
        // Switches are sorted ignoring case, which puts bridge before Default Switch.
        Assert.Equal([new HyperVSwitch("bridge"), new HyperVSwitch("Default Switch")], info.Switches);
        Assert.Equal(("192.168.123.0/24", "192.168.123.1"), (info.PrimaryNetwork, info.PrimaryGateway));
    }

    [Theory]
    [InlineData("10.1.2.3\t0\t10.1.2.1", "0.0.0.0/0", "10.1.2.1")]
    [InlineData("10.1.2.3\t32\t", "10.1.2.3/32", null)]
    [InlineData("172.16.200.7\t12\t172.16.0.1", "172.16.0.0/12", "172.16.0.1")]
    [InlineData("10.1.2.3\t33\t10.1.2.1", null, "10.1.2.1")]
    [InlineData("fe80::1\t64\tfe80::ff", null, "fe80::ff")]
    [InlineData("10.1.2.3\tx\t10.1.2.1", null, null)]
    [InlineData("10.1.2.3\t24", null, null)]
    public async Task The_primary_line_gives_a_network_only_for_IPv4_and_a_prefix_up_to_32(string fields, string? network, string? gateway)
    {
        var info = await Read(new ScriptOutput("H\t" + fields));
        Assert.Equal((network, gateway), (info.PrimaryNetwork, info.PrimaryGateway));
    }

    [Fact]
    public async Task A_failing_script_gives_an_empty_result_instead_of_an_exception()
    {
        // The lines alone would give one adapter, but the script failure is caught and the service
        // returns empty lists and null network values.
        var info = await Read(new ScriptOutput("A\tLAN\t802.3\tUp") { Failure = new InvalidOperationException("no cmdlets") });
        Assert.Equal((0, 0, null, null), (info.Adapters.Count, info.Switches.Count, info.PrimaryNetwork, info.PrimaryGateway));
    }
}
