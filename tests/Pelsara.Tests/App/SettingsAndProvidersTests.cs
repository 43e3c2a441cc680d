/*
 * Exercises settings persisted through a file backend, product install state kept while offline,
 * and the network provider YAML service. The settings test writes from two AppSettings instances
 * on the same folder and scope, then reads through a third. This shows that saves merge rather
 * than overwrite, and that a corrupt settings.json falls back to defaults. The provider tests run
 * the default configuration through deserialize, serialize, validate and summary steps, then feed
 * invalid YAML to check each issue's path and text.
 */
using Pelsara.App.Core.Network;
using Microsoft.Extensions.Logging.Abstractions;
using Pelsara.App.Services;
using Pelsara.App.ViewModels.ViewData.Installations;

namespace Pelsara.Tests.AppCore;

public class SettingsAndProvidersTests
{
    [Fact]
    public void Settings_round_trip_through_the_file_and_two_writers_keep_each_others_keys()
    {
        // A fresh temporary folder and a random scope keep this settings file apart from other
        // runs; the finally block deletes the folder.
        var dir = Directory.CreateTempSubdirectory("pelsara-settings-").FullName;
        var scope = Guid.NewGuid().ToString("N");
        try
        {
            // Both instances share folder and scope, so they read and write the same
            // settings.json.
            var first = new AppSettings(new FileSettingsBackend(dir, scope));
            var second = new AppSettings(new FileSettingsBackend(dir, scope));
            var changed = new List<string?>();
            first.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
            // Setting the same value twice raises PropertyChanged only once, and setting
            // HasCreatedCatlets to its current value raises nothing, as the changed list shows.
            first.PelsaraClientId = "default;c1";
            first.PelsaraClientId = "default;c1";
            first.SetupCompleted = true;
            first.HasCreatedCatlets = false; // already false: no change
            first.Save();
            second.PreferredPelsaraConfigurationName = "zero";
            second.AnalyticsOptOut = true;
            // Assigning null to AppState reads back as an empty string.
            second.AppState = null!;
            // This save runs after the first writer's save, yet both writers' values appear in the
            // third instance, so Save keeps the other writer's keys.
            second.Save();
            Assert.Equal([nameof(ISettings.PelsaraClientId), nameof(ISettings.SetupCompleted)], changed);

            var read = new AppSettings(new FileSettingsBackend(dir, scope));
            Assert.Equal(("default;c1", "zero", "", true, true, false),
                (read.PelsaraClientId, read.PreferredPelsaraConfigurationName, read.AppState, read.SetupCompleted,
                    read.AnalyticsOptOut, read.HasCreatedCatlets));

            // A settings file that is not valid JSON does not throw on load; the client id falls
            // back to empty.
            File.WriteAllText(Path.Combine(dir, "settings.json"), "{ not json");
            Assert.Equal("", new AppSettings(new FileSettingsBackend(dir, scope)).PelsaraClientId);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// Wraps a real SystemInfoService and passes every member through, except that
    /// HasInternetConnection always answers false.
    /// </summary>
    private sealed class Offline(SystemInfoService inner) : ISystemInfoService
    {
        public ValueTask<SystemInfo> GetCachedSystemInfo(CancellationToken cancellationToken = default) => inner.GetCachedSystemInfo(cancellationToken);
        public ValueTask<SystemInfo> UpdateSystemInformation(CancellationToken cancellationToken) => inner.UpdateSystemInformation(cancellationToken);
        public bool HasInternetConnection() => false;
        public bool PendingRestart { get => inner.PendingRestart; set => inner.PendingRestart = value; }
        public void SetSystemInfo(SystemInfo systemInfo) => inner.SetSystemInfo(systemInfo);
    }

    [Fact]
    public async Task Known_product_states_stay_after_an_online_refresh_while_offline()
    {
        // The package is marked unpacked with a fixed version; only the wrapper's connection
        // answer differs from the real service.
        var products = new ProductInfoService(new Offline(new SystemInfoService(new PackageInfo("unpacked", "1.0.0"),
            NullLogger.Instance)), NullLogger.Instance);
        ProductState[] known = [new() { Name = "pelsara-zero", InstalledVersion = "1.2.0", AvailableVersion = "1.3.0" }];
        products.SetStates(known);
        // Both the refresh and the cached read return the very same array SetStates stored, so a
        // refresh without internet keeps the known states untouched.
        Assert.Same(known, await products.UpdateInstallState(false, CancellationToken.None));
        Assert.Same(known, await products.GetCachedInstallState(CancellationToken.None));
    }

    [Fact]
    public void Network_providers_deserialize_serialize_validate_and_summarize()
    {
        var service = new ProviderConfigService();
        // DefaultConfig holds exactly one provider, of type NatOverlay.
        var config = service.Deserialize(NetworkProvidersConfiguration.DefaultConfig);
        Assert.Equal(NetworkProviderType.NatOverlay, config.NetworkProviders.Single().Type);
        // Serializing writes the enum in snake case as 'nat_overlay', and that output validates.
        var yaml = service.Serialize(config);
        Assert.Contains("type: nat_overlay", yaml);
        Assert.True(service.Validate(yaml).IsValid);

        var summary = Assert.Single(service.ParseSummaries(yaml));
        Assert.Equal(("default", "nat_overlay", "br-nat", "10.249.248.0/22", 1),
            (summary.Name, summary.Type, summary.BridgeName, summary.PrimaryCidr, summary.SubnetCount));
        // ParseSummaries gives an empty list for empty text and for YAML that fails to parse,
        // rather than throwing.
        Assert.Empty(service.ParseSummaries(""));
        Assert.Empty(service.ParseSummaries("network_providers: ["));
    }

    [Theory]
    [InlineData("network_providers: []", "network_providers: At least one network provider is required.")]
    [InlineData("network_providers:\n- name: lan\n  type: flat", "network_providers[0].switch_name: A switch name is required for a flat provider.")]
    [InlineData("network_providers:\n- name: default\n  type: nat_overlay\n  bridge_name: br-nat\n  subnets:\n  - name: default\n    network: 10.0.0.0/24\n    gateway: 10.0.1.1\n    ip_pools: []",
        "network_providers[0].subnets[0].gateway: '10.0.1.1' is not in the network 10.0.0.0/24.")]
    [InlineData("network_providers:\n- name: default\n  type: overlay", "network_providers[0].bridge_name: A bridge name is required for an overlay provider.")]
    public void An_invalid_provider_configuration_gives_its_issues(string yaml, string issue)
    {
        var result = new ProviderConfigService().Validate(yaml);
        Assert.False(result.IsValid);
        // Contains on the error list lets a configuration carry other issues besides the one
        // checked.
        Assert.Contains(issue, result.Errors);
    }

    [Fact]
    public void An_unreadable_provider_configuration_gives_one_issue()
    {
        // An unknown key such as colour makes the YAML unreadable as a whole, giving exactly one
        // error instead of per-field issues.
        var result = new ProviderConfigService().Validate("network_providers:\n- name: default\n  colour: blue");
        Assert.False(result.IsValid);
        Assert.Single(result.Errors);
    }
}
