/*
 * Checks how the connection services keep the list of clients, the current selection and the
 * default client. The saved selection lives in h.Settings as a connection key, and each restart is
 * followed by RefreshClients. The first two tests use provided clients added through h.Connect.
 * The third uses an admin harness with a zero configuration, whose system client is read from a
 * JSON file. It then creates, checks for conflicts, reuses and replaces a local client.
 */
using Pelsara.ClientRuntime.Configuration;
using Pelsara.IdentityModel.Clients.Internal;

namespace Pelsara.Tests.AppCore;

public class ConnectionTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task Connections_are_added_selected_across_a_restart_defaulted_and_removed()
    {
        using var h = new AppHarness();
        // A key that does not parse is refused before anything is stored, so no client is listed.
        await Assert.ThrowsAsync<InvalidOperationException>(() => h.Connections.AddProvidedClientAsync(
            "bad", "bad", "not a key", h.Identity, h.Compute, true, Ct));
        Assert.Empty(h.Reader.Clients);

        await h.Connect("c1", setAsDefault: false);
        await h.Connect("c2", setAsDefault: true);
        Assert.Equal(["c1", "c2"], h.Reader.Clients.Select(c => c.Id).Order());
        // The default client's display name gets a " (default)" suffix.
        Assert.Equal("c2-name (default)", h.Reader.Clients.Single(c => c.IsDefault).Name);
        // The saved key is the configuration name and the client id joined by a semicolon.
        Assert.Equal("default;c2", h.Settings.PelsaraClientId);

        // A client chosen by hand is saved and restored after the restart, although c2 is the
        // default.
        h.Reader.SetCurrentClient(h.Reader.Clients.Single(c => c.Id == "c1"));
        h.Restart();
        await h.Reader.RefreshClients(Ct);
        Assert.Equal("c1", h.Reader.CurrentClient?.Id);
        Assert.Equal("c1", h.Reader.GetCurrentCredentials()?.Id);
        // Any client can be resolved by its key, not only the current one.
        Assert.Equal("c2", h.Reader.GetCredentialsByConnectionKey("default;c2")?.Id);

        await h.Connections.ClearDefaultAsync("default", Ct);
        Assert.DoesNotContain(h.Reader.Clients, c => c.IsDefault);
        await h.Connections.SetDefaultAsync("default", "c1", Ct);
        Assert.True(h.Reader.Clients.Single(c => c.Id == "c1").IsDefault);

        // Removing the current (and default) client leaves no selection: no other client is default.
        await h.Connections.RemoveAsync("default", "c1", Ct);
        Assert.Equal(["c2"], h.Reader.Clients.Select(c => c.Id));
        Assert.Null(h.Reader.CurrentClient);
        // The saved selection is also emptied to an empty string.
        Assert.Equal("", h.Settings.PelsaraClientId);
    }

    [Fact]
    public async Task A_saved_selection_or_configuration_that_is_gone_falls_back()
    {
        using var h = new AppHarness();
        await h.Connect("c1");
        await h.Connect("c2", setAsDefault: false);
        // A connection key for a client id that was never added.
        h.Settings.PelsaraClientId = "default;gone";
        h.Settings.PreferredPelsaraConfigurationName = "zero"; // pelsara-zero is not installed
        h.Settings.Save();

        h.Restart();
        await h.Reader.RefreshClients(Ct);
        // Both saved values fall back: the configuration to default, and the selection to c1
        // rather than c2, which was added with setAsDefault: false.
        Assert.Equal("default", h.Settings.PreferredPelsaraConfigurationName);
        Assert.Equal("c1", h.Reader.CurrentClient?.Id);
    }

    [Fact]
    public async Task A_local_client_is_created_found_as_a_conflict_reused_and_replaced()
    {
        // This harness includes a zero configuration. Below it gets an identity endpoint and a
        // system-client.json holding a PEM key.
        using var h = new AppHarness(admin: true, "pelsara-zero");
        new ConfigStoresWriter(h.Env, "zero").AddEndpoint("identity", h.Identity);
        // The raw interpolated string ($$ with double braces) embeds the PEM as a serialized JSON
        // string, so its line breaks are escaped.
        File.WriteAllText(Path.Combine(h.Env.ConfigurationRoot, "zero", "system-client.json"),
            $$"""{"id":"system-client","key":{{System.Text.Json.JsonSerializer.Serialize(AppHarness.Pem())}}}""");
        await h.Reader.RefreshClients(Ct);
        var system = Assert.Single(h.Reader.Clients);
        Assert.True(system.IsSystemClient);
        Assert.Equal("zero", system.Configuration);

        var created = await h.Connections.CreateLocalClientAsync("build-agent", false, false, true, Ct);
        Assert.NotNull(created);
        Assert.Equal(created, h.Reader.CurrentClient);
        Assert.True(h.Reader.Clients.Single(c => c.Equals(created)).IsDefault);

        Assert.Null(await h.Connections.CheckLocalClientConflictAsync("other", false, false, Ct));
        // The name match ignores case: BUILD-AGENT finds build-agent. Asking for other flags than
        // those used at creation makes the match incompatible, while the same flags in the check
        // after the comment are compatible.
        var conflict = await h.Connections.CheckLocalClientConflictAsync("BUILD-AGENT", false, true, Ct);
        Assert.Equal(created.Id, conflict?.ClientId);
        Assert.False(conflict!.IsCompatible); // identity:write was not granted
        Assert.True(conflict.IsCurrentConnection);
        Assert.True((await h.Connections.CheckLocalClientConflictAsync("build-agent", false, false, Ct))!.IsCompatible);

        // This replace is refused. The replace that succeeds below differs both in the current
        // client (the system client) and in its second flag.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            h.Connections.ReplaceLocalClientAsync(created.Id, "build-agent", false, false, false, Ct));

        // Reusing keeps the client id but issues a new key. This is seen by comparing the PEM of
        // the current credentials before and after.
        var oldKey = PrivateKey.ToPem(h.Reader.GetCurrentCredentials()!.Key);
        var reused = await h.Connections.ReuseLocalClientAsync(created.Id, "build-agent", false, Ct);
        Assert.Equal(created.Id, reused?.Id);
        Assert.NotEqual(oldKey, PrivateKey.ToPem(h.Reader.GetCurrentCredentials()!.Key));

        h.Reader.SetCurrentClient(system);
        // Replacing creates a client with a new id and makes it current. A later conflict check
        // with the same flags finds it compatible.
        var replaced = await h.Connections.ReplaceLocalClientAsync(created.Id, "build-agent", false, true, false, Ct);
        Assert.NotEqual(created.Id, replaced?.Id);
        Assert.Equal(replaced, h.Reader.CurrentClient);
        var again = await h.Connections.CheckLocalClientConflictAsync("build-agent", false, true, Ct);
        Assert.Equal(replaced!.Id, again?.ClientId);
        Assert.True(again!.IsCompatible);
    }
}
