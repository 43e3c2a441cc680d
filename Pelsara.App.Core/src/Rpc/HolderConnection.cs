using System.IO.Pipes;
using System.Text.Json;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;
using Pelsara.App.Messages;
using Pelsara.App.Replication;
using Pelsara.App.Services;

namespace Pelsara.App.Rpc;

/// <summary>The settings/MCU client's connection to the holder: Connecting → (seed) → Connected → survive, reattach.</summary>
public sealed class HolderConnection : IHolderConnection, IRecipient<InstallationModeMessage>
{
    // A connection counts as "sustained" once it has lasted this long, which is the signal the holder
    // is usable again; a quick open-then-drop must never count.
    private const long SustainedConnectionMs = 30_000;

    /// <summary>
    /// A failure streak of 1 gives a 1-second wait, 2 gives 2 seconds, and 5 or more stay capped at
    /// 30 seconds.
    /// </summary>
    private static readonly TimeSpan[] Backoff =
    [
        TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30),
    ];

    private readonly UserInfo _userInfo;
    private readonly PackageInfo _packageInfo;
    private readonly ReplicatedTopicStore _store;
    private readonly IHolderClientCallback _callback;
    private readonly IHolderLauncher _launcher;
    private readonly ILogger<HolderConnection> _logger;

    private volatile HolderConnectionState _state = HolderConnectionState.Disconnected;
    private int _consecutiveFailures;
    private bool _fallbackMarked;

    public HolderConnection(
        UserInfo userInfo, PackageInfo packageInfo, ReplicatedTopicStore store,
        IHolderClientCallback callback, IHolderLauncher launcher, ILogger<HolderConnection> logger,
        IMessenger messenger)
    {
        _userInfo = userInfo;
        _packageInfo = packageInfo;
        _store = store;
        _callback = callback;
        _launcher = launcher;
        _logger = logger;
        messenger.Register(this);
    }

    public HolderConnectionState State => _state;
    public event EventHandler<HolderConnectionState>? StateChanged;

    public IHolderRpc? Proxy { get; private set; }

    public async Task RunAsync(CancellationToken stopToken)
    {
        while (!stopToken.IsCancellationRequested)
        {
            var sustained = false;
            // The holder is launched only when its mutex is missing; launching is best-effort and
            // the connect attempt still follows.
            if (!HolderEndpoint.IsHolderAlive(_packageInfo, _userInfo))
                _launcher.TryLaunch();

            try
            {
                sustained = await ConnectAndServeAsync(stopToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stopToken.IsCancellationRequested) { break; }
            catch (Exception ex) { _logger.LogDebug(ex, "Holder connection attempt failed"); }

            if (sustained)
            {
                // The holder was usable for a real stretch; only now is it safe to forget the failure streak.
                _consecutiveFailures = 0;
                _fallbackMarked = false;
            }

            // This runs after every attempt, including sustained ones, so consumers always see a
            // drop and stale data before any retry; topics already degraded to local fallback keep
            // it.
            SetState(HolderConnectionState.Disconnected);
            Proxy = null;
            if (!_fallbackMarked)
                _store.MarkAll(TopicFreshness.Stale);

            // The counter is incremented even after a sustained session, so the first wait after a
            // long-lived connection is 1 second.
            _consecutiveFailures++;
            // Degrading needs three failures in a row and a missing holder mutex, so a live holder
            // that fails to connect keeps topics stale rather than local.
            if (!_fallbackMarked && _consecutiveFailures >= 3 && !HolderEndpoint.IsHolderAlive(_packageInfo, _userInfo))
            {
                _logger.LogInformation("Holder is not available; degrading topics to local fallback.");
                _store.MarkAll(TopicFreshness.LocalFallback);
                _fallbackMarked = true;
            }

            // Minus one because the streak is at least 1 here; the index is capped at the last
            // entry.
            var delay = Backoff[Math.Min(_consecutiveFailures - 1, Backoff.Length - 1)];
            try { await Task.Delay(delay, stopToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task<bool> ConnectAndServeAsync(CancellationToken stopToken)
    {
        // Throwing here counts as a failed attempt, so backoff applies while the holder is
        // starting.
        if (!HolderEndpoint.IsHolderAlive(_packageInfo, _userInfo))
            throw new InvalidOperationException("Holder is not alive.");

        SetState(HolderConnectionState.Connecting);
        var stream = new NamedPipeClientStream(".", HolderEndpoint.PipeName(_packageInfo, _userInfo),
            PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await stream.ConnectAsync(2_000, stopToken).ConfigureAwait(false);

            var handler = new HeaderDelimitedMessageHandler(stream, stream, new SystemTextJsonFormatter());

            using var rpc = new JsonRpc(handler);
            // The callback is registered before listening starts, so pushes sent during subscribe
            // are not lost.
            rpc.AddLocalRpcTarget<IHolderClientCallback>(_callback, null);
            var proxy = rpc.Attach<IHolderRpc>();
            rpc.StartListening();

            using (var subscribeCts = CancellationTokenSource.CreateLinkedTokenSource(stopToken))
            {
                // Subscribing is capped at 15 seconds so a wedged holder cannot hold the client in
                // Connecting.
                subscribeCts.CancelAfter(TimeSpan.FromSeconds(15));
                var snapshots = await proxy.SubscribeAsync(subscribeCts.Token).ConfigureAwait(false);
                // Snapshots are applied before the proxy is published and the state is set to
                // Connected, so consumers never see Connected with unseeded data. Seeded topics are
                // live again, so a later drop marks them stale and may degrade them anew.
                _store.ApplyAll(snapshots);
                _fallbackMarked = false;
            }

            Proxy = proxy;
            SetState(HolderConnectionState.Connected);
            _logger.LogInformation("Connected to holder.");

            var connectedAt = Environment.TickCount64;
            // This returns when the holder closes the pipe; stop-token cancellation throws and the
            // time since connecting is not measured.
            await rpc.Completion.WaitAsync(stopToken).ConfigureAwait(false);
            return Environment.TickCount64 - connectedAt >= SustainedConnectionMs;
        }
        finally
        {
            if (stream != null)
                await stream.DisposeAsync();
        }
    }

    /// <summary>
    /// A window's own installation start or end goes on to the holder, which tells every window and
    /// re-reads product and module state; messages that came from the holder are not sent back.
    /// </summary>
    public async void Receive(InstallationModeMessage message)
    {
        if (message.Remote || Proxy is not { } proxy) return;
        try
        {
            await proxy.NotifyInstallStateChangedAsync(message.ActiveInstallation, CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception ex) { _logger.LogDebug(ex, "Could not tell the holder of the installation state"); }
    }

    private void SetState(HolderConnectionState state)
    {
        // Repeated states are ignored, so StateChanged fires only on a real transition.
        if (_state == state) return;
        _state = state;
        StateChanged?.Invoke(this, state);
    }
}
