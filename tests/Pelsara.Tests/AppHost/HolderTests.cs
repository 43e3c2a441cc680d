/*
 * Drives the background holder that shares state topics with foreground instances. Holder builds a
 * TopicRegistry with authorities for system info, product state and module state, whose feeds log
 * each refresh kind, plus a broadcaster and an operations publisher. Accept builds an RPC target
 * for one client session, and Client records each snapshot and install-mode callback in arrival
 * order. The tests check subscription snapshots, refresh and notify ordering, operation tracking
 * per connection key, the background watcher's first fill, and that a failed client refresh does
 * not end the clients watcher.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging.Abstractions;
using Pelsara.App;
using Pelsara.App.Framework;
using Pelsara.App.Messages;
using Pelsara.App.Models;
using Pelsara.App.Replication;
using Pelsara.App.Rpc;
using Pelsara.App.Services;
using Pelsara.App.Services.BackgroundSync;
using Pelsara.App.ViewModels.ViewData.Installations;
using Pelsara.App.ViewModels.ViewData.PelsaraData;
using Pelsara.IdentityModel.Clients;
using Pelsara.Tests.AppCore;
using Windows.ApplicationModel.Activation;

namespace Pelsara.Tests.AppHost;

/// <summary>A foreground instance's callback: what it received, in order.</summary>
sealed class Client : IHolderClientCallback
{
    /// <summary>
    /// Both lists are written from callback threads and read by WaitFor, so every access locks
    /// Calls.
    /// </summary>
    public readonly List<TopicSnapshot> Snapshots = [];
    public readonly List<string> Calls = [];

    public Task OnTopicChangedAsync(TopicSnapshot s)
    {
        lock (Calls) { Snapshots.Add(s); Calls.Add($"{s.Topic}@{s.Version}"); }
        return Task.CompletedTask;
    }

    public Task OnInstallModeChangedAsync(bool installing)
    {
        lock (Calls) Calls.Add($"installing={installing}");
        return Task.CompletedTask;
    }

    public async Task<TopicSnapshot> WaitFor(Func<TopicSnapshot, bool> match)
    {
        // Polls every 50 ms for up to 400 rounds, about 20 seconds, and returns the newest
        // snapshot that matches.
        for (var i = 0; i < 400; i++, await Task.Delay(50))
            lock (Calls) if (Snapshots.LastOrDefault(match) is { } found) return found;
        throw new TimeoutException("no matching snapshot");
    }
}

/// <summary>The holder as Bootstrapper's background branch joins it; the topic feeds log each refresh.</summary>
sealed class Holder : IDisposable
{
    /// <summary>
    /// Each Holder owns its own harness, so monitor, messenger and system info are not shared
    /// between tests.
    /// </summary>
    public readonly AppHarness H = new();
    public readonly TopicRegistry Registry = new();
    public readonly List<string> Refreshes = [];
    public readonly HolderBroadcaster Broadcaster;
    public readonly OperationsTopicPublisher Publisher;
    public readonly ProductInfoService Products;
    public readonly ModulesInfoService Modules = new(new ScriptOutput(), NullLogger.Instance);

    public Holder()
    {
        Products = new(H.SystemInfo, NullLogger.Instance);
        // Records the topic and refresh kind, such as 'product-state:Online', then returns the
        // value unchanged, so tests can assert refresh order.
        ValueTask<T> Feed<T>(string topic, TopicRefreshKind kind, ValueTask<T> value)
        {
            lock (Refreshes) Refreshes.Add($"{topic}:{kind}");
            return value;
        }
        Registry.Add(new TopicAuthority<SystemInfo>(TopicNames.SystemInfo,
            (k, ct) => Feed(TopicNames.SystemInfo, k, H.SystemInfo.GetCachedSystemInfo(ct)), Registry));
        // Product and module state both feed an empty array. The foreach variable is captured per
        // iteration, so each lambda logs its own topic name.
        foreach (var topic in new[] { TopicNames.ProductState, TopicNames.ModuleState })
            Registry.Add(new TopicAuthority<ProductState[]>(topic, (k, _) => Feed(topic, k, ValueTask.FromResult<ProductState[]>([])), Registry));
        Broadcaster = new HolderBroadcaster(Registry, NullLogger<HolderBroadcaster>.Instance);
        Publisher = new OperationsTopicPublisher(Registry, H.Monitor, H.Messenger, NullLogger.Instance);
        Publisher.Initialize();
    }

    /// <summary>
    /// Registration is handed over as a delegate that adds a fresh session id and this client to
    /// the broadcaster. An optional reader replaces the harness reader.
    /// </summary>
    public HolderRpcTarget Accept(Client client, IPelsaraConfigurationReaderService? reader = null)
    {
        var session = Guid.NewGuid();
        return new HolderRpcTarget(Registry, Products, Modules, H.SystemInfo, H.Monitor, reader ?? H.Reader, Publisher,
            H.Messenger, Broadcaster, () => Broadcaster.AddSession(session, client, () => { }), NullLogger.Instance);
    }

    public SystemStateBackgroundWatcher Watcher(ApplicationStateService state, IHolderConnection link) =>
        new(state, link, Registry, H.SystemInfo, Products, Modules, H.Messenger, new UiDispatch(),
            NullLogger<SystemStateBackgroundWatcher>.Instance);

    public void Dispose()
    {
        Broadcaster.Dispose();
        H.Dispose();
    }
}

/// <summary>A configuration reader whose first client refresh fails, as a locked file would make it.</summary>
sealed class FlakyReader : IPelsaraConfigurationReaderService
{
    public int Refreshes;
    /// <summary>
    /// RunContinuationsAsynchronously keeps the test's awaiting continuation off the watcher's
    /// thread when TrySetResult runs inside RefreshClients.
    /// </summary>
    public readonly TaskCompletionSource Failed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public ValueTask RefreshClients(CancellationToken cancellationToken)
    {
        // Only the first call fails, with an IOException; later calls succeed, so a count of two
        // shows the watcher kept going.
        if (Interlocked.Increment(ref Refreshes) > 1) return ValueTask.CompletedTask;
        Failed.TrySetResult();
        return ValueTask.FromException(new IOException("The configuration file is in use."));
    }

    public ClientWithConfiguration? CurrentClient => null;
    public IEnumerable<ClientWithConfiguration> Clients => [];
    public void SetCurrentClient(ClientWithConfiguration? client) { }
    public ClientCredentials? GetCurrentCredentials() => null;
    public ClientCredentials? GetCredentialsByConnectionKey(string connectionKey) => null;
}

public class HolderTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task A_subscribed_client_gets_every_topic_then_refreshes_and_install_mode_after_the_topics_are_reread()
    {
        using var holder = new Holder();
        var client = new Client();
        var target = holder.Accept(client);
        var modes = new List<InstallationModeMessage>();
        holder.H.Messenger.Register<List<InstallationModeMessage>, InstallationModeMessage>(modes, (l, m) => l.Add(m));

        var snapshots = await target.SubscribeAsync(None);
        // One snapshot per registered topic; Order sorts them so the check does not depend on
        // registry order.
        Assert.Equal([TopicNames.ModuleState, TopicNames.ProductState, TopicNames.SystemInfo], snapshots.Select(s => s.Topic).Order());
        // Before any refresh, every topic is at version 0 with no payload.
        Assert.All(snapshots, s => Assert.Equal((0L, null), (s.Version, s.PayloadJson)));

        // An online refresh of product state runs its feed with kind Online and publishes version
        // 1 holding '[]'.
        var refreshed = await target.RefreshTopicAsync(TopicNames.ProductState, onlineRefresh: true, None);
        Assert.Equal((1L, "[]"), (refreshed.Version, refreshed.PayloadJson));
        // Per the expected call log, the client hears installing=True first. After installing
        // ends, all three topics are reread with kind Local and republished (system-info@1,
        // product-state@2, module-state@1) before installing=False arrives.
        await target.NotifyInstallStateChangedAsync(true, None);
        await target.NotifyInstallStateChangedAsync(false, None);

        Assert.Equal(["product-state:Online", "system-info:Local", "product-state:Local", "module-state:Local"], holder.Refreshes);
        Assert.Equal(["product-state@1", "installing=True", "system-info@1", "product-state@2", "module-state@1", "installing=False"],
            client.Calls);
        // The messenger also receives both mode changes, in order.
        Assert.Equal([new InstallationModeMessage(true, true), new InstallationModeMessage(false, true)], modes);
    }

    [Fact]
    public async Task The_holder_tracks_operations_of_known_connections_only_and_publishes_them_to_its_clients()
    {
        using var holder = new Holder();
        var h = holder.H;
        // A reader of its own: it learns of the new connection only when the target reloads the clients.
        var reader = new PelsaraConfigurationReaderService(new UserInfo(null, false, false),
            new AppSettings(new FileSettingsBackend(h.Dir, h.Site)), new WeakReferenceMessenger(), NullLogger.Instance, h.Env, h.SystemInfo);
        var client = new Client();
        var target = holder.Accept(client, reader);
        await target.SubscribeAsync(None);

        // A key the reader does not know is refused with false, and no operations topic is created
        // for it.
        Assert.False(await target.TrackOperationAsync("default;nobody", "op-1", None));
        Assert.Throws<KeyNotFoundException>(() => holder.Registry.GetAuthority(TopicNames.Operations("default;nobody")));

        // Connect returns the new connection key. A cleanup operation started through the
        // factory's genes client gives an operation id to track.
        var key = await h.Connect();
        var operation = (await h.Factory().CreateGenesClient().CleanupAsync()).Value;
        Assert.True(await target.TrackOperationAsync(key, operation.Id, None));
        // Waits until the key's operations topic lists the operation as completed; its pending
        // list must then be empty.
        var done = await client.WaitFor(s => s.Topic == TopicNames.Operations(key) && Payload(s).Completed.Any(o => o.Id == operation.Id));
        Assert.Empty(Payload(done).Pending);

        // Clearing republishes the topic with no completed entries. The version check skips
        // earlier snapshots from before the operation completed, which also had none.
        await target.ClearCompletedOperationsAsync(key, None);
        await client.WaitFor(s => s.Topic == TopicNames.Operations(key) && s.Version > done.Version && Payload(s).Completed.Length == 0);
    }

    /// <summary>
    /// Operation topics carry their snapshot as JSON text in PayloadJson.
    /// </summary>
    private static OperationsSnapshot Payload(TopicSnapshot s) => JsonSerializer.Deserialize<OperationsSnapshot>(s.PayloadJson!)!;

    [Fact]
    public async Task The_background_watcher_fills_the_holder_topics_at_start()
    {
        using var holder = new Holder();
        var client = new Client();
        await holder.Accept(client).SubscribeAsync(None);
        using var watcher = holder.Watcher(new ApplicationStateService(true, ActivationKind.StartupTask), new NullHolderConnection());

        // Starting the watcher refreshes each holder topic once with kind Local. Module state is
        // the last of them, so waiting for its snapshot means the refresh log is complete before
        // the watcher stops.
        await watcher.StartAsync(None);
        await client.WaitFor(s => s.Topic == TopicNames.ModuleState);
        await watcher.StopAsync(None);

        Assert.Equal(["system-info:Local", "product-state:Local", "module-state:Local"], holder.Refreshes);
    }

    [Fact]
    public async Task A_failed_client_refresh_leaves_the_foreground_clients_watcher_running()
    {
        var reader = new FlakyReader();
        var messenger = new WeakReferenceMessenger();
        using var watcher = new PelsaraClientsBackgroundWatcher(reader,
            NullLogger<PelsaraClientsBackgroundWatcher>.Instance, messenger);

        await watcher.StartAsync(None);
        // Waits for the failed first refresh, then gives ExecuteTask half a second to end; it must
        // still be running.
        await reader.Failed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await Task.WhenAny(watcher.ExecuteTask!, Task.Delay(500));
        Assert.False(watcher.ExecuteTask!.IsCompleted);

        // An installation that ends rescans the clients.
        messenger.Send(new InstallationModeMessage(true));
        messenger.Send(new InstallationModeMessage(false));
        // The count is checked right after Send returns, so the rescan runs during delivery of the
        // message that ends installation.
        Assert.Equal(2, reader.Refreshes);
        await watcher.StopAsync(None);
    }
}
