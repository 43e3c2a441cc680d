/*
 * Tests IdentityClientOperationService, which creates, updates, rotates and deletes identity
 * clients through the current connection. It is paired with IdentityClientReaderService, which
 * lists the clients and flags a failed sign-in. These operations are awaited directly, without
 * h.Completed, and each is followed by RefreshClients. The later tests add a created client as a
 * second connection. They cover a key rotated under another connection and a switch of connection
 * while the list loads.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging.Abstractions;
using Pelsara.App.Messages;
using Pelsara.App.Services;
using Pelsara.Tests.ViewModels;
using Pelsara.IdentityModel.Clients.Internal;

namespace Pelsara.Tests.AppCore;

public class IdentityClientTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task Identity_clients_are_created_with_a_key_listed_updated_rotated_and_deleted()
    {
        using var h = new AppHarness();
        await h.Connect();
        var ops = new IdentityClientOperationService(h.Reader, NullLogger.Instance, h.Env);
        var reader = new IdentityClientReaderService(h.Reader, NullLogger.Instance, h.Env, h.Messenger);
        // The endpoints are the harness's identity and compute URIs, as strings.
        Assert.Equal(new ConnectionEndpoints(h.Identity.ToString(), h.Compute.ToString()), ops.GetCurrentEndpoints());

        var created = await ops.CreateClient("ci-runner", ["compute:read"], true, Ct);
        // Parsing the returned key and disposing it at once checks that Key holds a readable PEM
        // private key.
        using (PrivateKey.ReadString(created.Key)) { }
        await reader.RefreshClients(Ct);
        var listed = Assert.Single(reader.Clients);
        Assert.Equal(created.Id, listed.Id);
        // The true passed at creation shows up as IsSuperAdmin.
        Assert.True(listed.IsSuperAdmin);
        Assert.True(listed.CanDelete);

        await ops.UpdateClient(created.Id, "ci-runner-2", ["compute:write"], Ct);
        await reader.RefreshClients(Ct);
        Assert.Equal("ci-runner-2", reader.Clients.Single().Value.Name);
        Assert.NotEqual(created.Key, (await ops.RotateKey(created.Id, Ct)).Key);

        await ops.DeleteClient(created.Id, Ct);
        await reader.RefreshClients(Ct);
        Assert.Empty(reader.Clients);
    }

    [Fact]
    public async Task A_connection_whose_key_was_rotated_elsewhere_is_flagged_as_failed_sign_in()
    {
        using var h = new AppHarness();
        await h.Connect("admin");
        var ops = new IdentityClientOperationService(h.Reader, NullLogger.Instance, h.Env);
        var reader = new IdentityClientReaderService(h.Reader, NullLogger.Instance, h.Env, h.Messenger);
        var robot = await ops.CreateClient("robot", ["identity:write"], false, Ct);
        // Adding the robot as a provided connection makes it current, so its listed entry is
        // IsCurrent.
        await h.Connections.AddProvidedClientAsync(robot.Id, "robot", robot.Key, h.Identity, h.Compute, false, Ct);
        await reader.RefreshClients(Ct);
        Assert.False(reader.ClientAuthFailed);
        Assert.True(reader.Clients.Single().IsCurrent);

        // The key is rotated while admin is current, so the robot connection's stored key no
        // longer matches. Switching back to it makes the refresh fail to sign in: the list is
        // cleared, ClientAuthFailed is set, and further calls throw AccessTokenException.
        h.Reader.SetCurrentClient(h.Reader.Clients.Single(c => c.Id == "admin"));
        await ops.RotateKey(robot.Id, Ct);
        h.Reader.SetCurrentClient(h.Reader.Clients.Single(c => c.Id == robot.Id));
        await reader.RefreshClients(Ct);
        Assert.True(reader.ClientAuthFailed);
        Assert.Empty(reader.Clients);
        await Assert.ThrowsAsync<Pelsara.IdentityModel.Clients.AccessTokenException>(() => ops.DeleteClient(robot.Id, Ct));
    }

    [Fact]
    public async Task A_connection_changed_while_clients_are_listed_lists_them_again_for_the_new_one()
    {
        using var h = new AppHarness();
        await h.Connect("admin");
        var ops = new IdentityClientOperationService(h.Reader, NullLogger.Instance, h.Env);
        var reader = new IdentityClientReaderService(h.Reader, NullLogger.Instance, h.Env, h.Messenger);
        var robot = await ops.CreateClient("robot", ["identity:write"], false, Ct);
        await h.Connections.AddProvidedClientAsync(robot.Id, "robot", robot.Key, h.Identity, h.Compute, false, Ct);
        h.Reader.SetCurrentClient(h.Reader.Clients.Single(c => c.Id == "admin"));
        // Initialize lets the reader react when the current connection changes.
        reader.Initialize();

        var switched = false;
        // On the first published list the handler switches to robot, once. The wait below passes
        // only if the reader lists again under robot, where the robot entry is current.
        h.Messenger.Register<AppHarness, IdentityClientsChanged>(h, (_, m) =>
        {
            if (m.Loading || switched) return;
            switched = true;
            h.Reader.SetCurrentClient(h.Reader.Clients.Single(c => c.Id == robot.Id));
        });
        await reader.RefreshClients(Ct);
        await PageHarness.Until(() => reader.Clients.SingleOrDefault()?.IsCurrent == true);
    }
}
