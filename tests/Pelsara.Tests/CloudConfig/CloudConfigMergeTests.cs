/*
 * Pins down CloudConfigMerge.Merge and CloudConfigPlatformInventory using small hand-built
 * configs. Most tests build a left and a right CloudConfig, merge them, and check the result field
 * by field: scalars, nested records, lists, string maps and user entries. Opts passes the list and
 * dict actions each theory varies. The last test runs every inventory entry's Present predicate
 * over one config. It checks which YAML names count as set, in the inventory's order, together
 * with their platform flags.
 */
using Pelsara.GuestServices.CloudConfig;
using Pelsara.GuestServices.CloudConfig.Linux;

namespace Pelsara.Tests;

public class CloudConfigMergeTests
{
    /// <summary>
    /// Only the two actions the theories vary are set here. Dict stays NoReplace unless a theory
    /// passes another value.
    /// </summary>
    private static CloudInitMergeOptions Opts(ListMergeAction list, DictMergeAction dict = DictMergeAction.NoReplace)
        => new() { List = list, Dict = dict };

    [Fact]
    public void Merge_with_defaults_takes_right_scalars_merges_records_and_keeps_left_lists()
    {
        // Left sets every field the first test checks. Right leaves Timezone and ManageEtcHosts
        // unset, so those two show what survives from left alone.
        var left = new CloudConfig
        {
            Hostname = "a", Timezone = "UTC", SshAuthorizedKeys = ["k1"],
            ManageEtcHosts = new BoolOrString(true, null),
            Ntp = new NtpConfig { Enabled = true, Servers = ["s1"] },
            YumRepos = new Dictionary<string, YumRepoConfig> { ["r"] = new() { Baseurl = "u1", Priority = 1 } },
        };
        var right = new CloudConfig
        {
            Hostname = "b", SshAuthorizedKeys = ["k2"],
            Ntp = new NtpConfig { Enabled = false },
            YumRepos = new Dictionary<string, YumRepoConfig> { ["r"] = new() { Baseurl = "u2" } },
        };

        // No options are passed, so the assertions below pin down the default behaviour. Right's
        // Hostname "b" replaces "a", and Timezone "UTC" survives because right has none.
        var merged = CloudConfigMerge.Merge(left, right);

        Assert.Equal("b", merged.Hostname);
        Assert.Equal("UTC", merged.Timezone);
        // With the defaults, left's ["k1"] is kept and right's ["k2"] is dropped.
        Assert.Equal(["k1"], merged.SshAuthorizedKeys!);
        Assert.True(merged.ManageEtcHosts.Bool);
        // The nested record merges field by field: right's Enabled = false wins, and right's unset
        // Servers falls back to left's ["s1"].
        Assert.Equal(new NtpConfig { Enabled = false, Servers = left.Ntp.Servers }, merged.Ntp);
        // The map entry "r" is merged the same way: Baseurl "u2" comes from right, and Priority 1
        // comes from left because right leaves it unset.
        Assert.Equal(new YumRepoConfig { Baseurl = "u2", Priority = 1 }, merged.YumRepos!["r"]);
    }

    /// <summary>
    /// Left is [a, b] and right is [c]. Replace gives "c", NoReplace "a,b", Append "a,b,c" and
    /// Prepend "c,a,b". Runcmd records and Packages strings must follow the same action.
    /// </summary>
    [Theory]
    [InlineData(ListMergeAction.Replace, "c")]
    [InlineData(ListMergeAction.NoReplace, "a,b")]
    [InlineData(ListMergeAction.Append, "a,b,c")]
    [InlineData(ListMergeAction.Prepend, "c,a,b")]
    public void Lists_follow_the_list_action(ListMergeAction action, string expected)
    {
        var merged = CloudConfigMerge.Merge(
            new CloudConfig { Runcmd = [Cmd("a"), Cmd("b")], Packages = ["a", "b"] },
            new CloudConfig { Runcmd = [Cmd("c")], Packages = ["c"] },
            Opts(action));

        Assert.Equal(expected, string.Join(",", merged.Runcmd!.Select(r => r.Command)));
        Assert.Equal(expected, string.Join(",", merged.Packages!));
    }

    /// <summary>
    /// Left is {a:1, b:2} and right is {b:3}. Replace keeps only right's map, "b=3". NoReplace
    /// keeps a=1 and still takes b=3 from right for the shared key. Sorting by key makes the joined
    /// string independent of dictionary order.
    /// </summary>
    [Theory]
    [InlineData(DictMergeAction.Replace, "b=3")]
    [InlineData(DictMergeAction.NoReplace, "a=1,b=3")]
    public void Maps_follow_the_dict_action(DictMergeAction action, string expected)
    {
        var merged = CloudConfigMerge.Merge(
            new CloudConfig { SshKeys = new Dictionary<string, string> { ["a"] = "1", ["b"] = "2" } },
            new CloudConfig { SshKeys = new Dictionary<string, string> { ["b"] = "3" } },
            Opts(ListMergeAction.Append, action));

        Assert.Equal(expected, string.Join(",", merged.SshKeys!.OrderBy(k => k.Key).Select(k => $"{k.Key}={k.Value}")));
    }

    /// <summary>
    /// Users with the same Name are merged, not listed twice. For u1, Shell "bash" comes from
    /// right, Uid 7 from left, and Groups are combined by the list action: Append gives "x,y",
    /// Prepend gives "y,x". u2 exists only on the right and follows u1.
    /// </summary>
    [Theory]
    [InlineData(ListMergeAction.Append, "x,y")]
    [InlineData(ListMergeAction.Prepend, "y,x")]
    public void Users_with_the_same_name_merge_their_fields(ListMergeAction action, string groups)
    {
        var merged = CloudConfigMerge.Merge(
            new CloudConfig { Users = [new UserConfig { Name = "u1", Shell = "sh", Uid = 7, Groups = ["x"] }] },
            new CloudConfig { Users = [new UserConfig { Name = "u1", Shell = "bash", Groups = ["y"] }, new UserConfig { Name = "u2" }] },
            Opts(action));

        Assert.Equal(["u1", "u2"], merged.Users!.Select(u => u.Name));
        var u1 = merged.Users![0];
        Assert.Equal(("bash", 7, groups), (u1.Shell, u1.Uid, string.Join(",", u1.Groups!)));
    }

    /// <summary>
    /// Left has no Apt, so merged.Apt must be the very instance right holds, which Assert.Same
    /// checks by reference. Passing null options throws ArgumentNullException.
    /// </summary>
    [Fact]
    public void A_null_side_yields_the_other_instance_and_null_options_throw()
    {
        var apt = new AptConfig { Proxy = "p" };
        var merged = CloudConfigMerge.Merge(new CloudConfig(), new CloudConfig { Apt = apt });

        Assert.Same(apt, merged.Apt);
        Assert.Throws<ArgumentNullException>(() => CloudConfigMerge.Merge(new CloudConfig(), new CloudConfig(), null!));
    }

    /// <summary>
    /// Locale "" and Users = [] are not reported, while the empty LicenseConfig and AptConfig are.
    /// A BoolOrString holding only a string is also reported. The expected list follows the
    /// inventory's own order.
    /// </summary>
    [Fact]
    public void Inventory_reports_the_fields_a_config_sets_with_their_platforms()
    {
        var config = new CloudConfig
        {
            Hostname = "h", Locale = "", License = new LicenseConfig(), Apt = new AptConfig(),
            ResizeRootfs = new BoolOrString(null, "noblock"), Users = [],
        };

        var present = CloudConfigPlatformInventory.Fields.Where(f => f.Present(config))
            .Select(f => (f.YamlName, f.Platforms));

        Assert.Equal(
            [("hostname", CloudInitPlatforms.All), ("license", CloudInitPlatforms.Windows),
             ("apt", CloudInitPlatforms.Linux), ("resize_rootfs", CloudInitPlatforms.Linux)],
            present);
    }

    /// <summary>
    /// Runcmd entries are built as shell commands; the list test compares only Command.
    /// </summary>
    private static RuncmdEntry Cmd(string command) => new() { IsShellCommand = true, Command = command };
}
