/*
 * Topic snapshots from the registry and install-mode changes go into one unbounded queue, and a
 * single background pump started in the constructor sends each item to every registered session in
 * turn. Sessions live in a concurrent dictionary keyed by id, which the pump copies once per item.
 * A send that throws or runs past ten seconds removes that session and calls its disconnect
 * action. Install-mode callers wait up to thirty seconds for the pump to finish their fan-out, and
 * Dispose stops the pump.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Pelsara.App.Replication;

namespace Pelsara.App.Rpc;

/// <summary>
/// Fans topic snapshots and install-mode changes out to every subscribed client. Publishing from the
/// replication layer is non-blocking (an unbounded queue drained by one pump), so a slow or wedged client
/// can never stall replication; delivery that does not finish within a timeout drops that client.
/// </summary>
public sealed class HolderBroadcaster : IHolderBroadcaster, IDisposable
{
    private readonly ConcurrentDictionary<Guid, Session> _sessions = new();
    /// <summary>
    /// The pump is the only reader, so items go out in the order they were queued and a snapshot
    /// never overtakes an earlier mode change.
    /// </summary>
    private readonly Channel<Item> _queue = Channel.CreateUnbounded<Item>(
        new UnboundedChannelOptions { SingleReader = true });
    private readonly CancellationTokenSource _cts = new();
    private readonly ILogger<HolderBroadcaster> _logger;

    public HolderBroadcaster(ITopicRegistry registry, ILogger<HolderBroadcaster> logger)
    {
        _logger = logger;
        // TryWrite on an unbounded channel returns at once, so the registry's publishing thread
        // never waits on clients.
        registry.SnapshotPublished += snapshot => _queue.Writer.TryWrite(new TopicItem(snapshot));
        _ = Task.Run(() => PumpAsync(_cts.Token));
    }

    /// <summary>
    /// The indexer replaces any session already stored under this id without calling its disconnect
    /// action.
    /// </summary>
    public void AddSession(Guid id, IHolderClientCallback callback, Action disconnect)
        => _sessions[id] = new Session(callback, disconnect);

    public void RemoveSession(Guid id) => _sessions.TryRemove(id, out _);

    public async Task BroadcastInstallModeAsync(bool installing)
    {
        // Continuations run asynchronously so that TrySetResult in the pump does not resume the
        // caller inline and hold up the next queued item.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // If the queue refuses the item, the method returns at once without waiting.
        if (!_queue.Writer.TryWrite(new InstallModeItem(installing, done)))
            return;

        // The timeout only ends this wait. The item stays queued and is still sent later.
        try { await done.Task.WaitAsync(TimeSpan.FromSeconds(30)).ConfigureAwait(false); }
        catch (TimeoutException) { _logger.LogWarning("Timed out broadcasting install mode {installing} to clients", installing); }
    }

    private async Task PumpAsync(CancellationToken ct)
    {
        try
        {
            // Cancelling the token ends this loop with an OperationCanceledException, which the
            // pump swallows.
            await foreach (var item in _queue.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                switch (item)
                {
                    case TopicItem t:
                        await FanOutAsync(c => c.OnTopicChangedAsync(t.Snapshot)).ConfigureAwait(false);
                        break;
                    case InstallModeItem i:
                        await FanOutAsync(c => c.OnInstallModeChangedAsync(i.Installing)).ConfigureAwait(false);
                        // This runs only after every session has been sent the change or dropped.
                        i.Done.TrySetResult();
                        break;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _logger.LogError(ex, "Holder broadcaster pump stopped unexpectedly"); }
    }

    private async Task FanOutAsync(Func<IHolderClientCallback, Task> send)
    {
        // Sends run one after another. Three unresponsive clients hold this item for about thirty
        // seconds, the same as the install-mode wait.
        foreach (var (id, session) in _sessions.ToArray())
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                // WaitAsync stops waiting after ten seconds but does not cancel the call that is
                // still running.
                await send(session.Callback).WaitAsync(cts.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Dropping unresponsive holder client {id}", id);
                // Disconnect runs only if this pass removed the session, not if RemoveSession
                // removed it first.
                if (_sessions.TryRemove(id, out _))
                {
                    try { session.Disconnect(); }
                    catch (Exception disconnectEx) { _logger.LogDebug(disconnectEx, "Failed to disconnect holder client {id}", id); }
                }
            }
        }
    }

    public void Dispose()
    {
        // Items still queued are not sent, so an install-mode caller still waiting gets its
        // thirty-second timeout.
        _cts.Cancel();
        _cts.Dispose();
    }

    private abstract record Item;
    private sealed record TopicItem(TopicSnapshot Snapshot) : Item;
    private sealed record InstallModeItem(bool Installing, TaskCompletionSource Done) : Item;
    private sealed record Session(IHolderClientCallback Callback, Action Disconnect);
}
