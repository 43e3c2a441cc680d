/*
 * Serves pending and completed compute operations per credentials id by merging a replicated
 * operations topic with a wrapped local monitor. Tracking requests go to a holder process when its
 * proxy is available and to the wrapped monitor's local poller otherwise. Each credentials id gets
 * one lazily created CredentialTopic, whose flags and id sets are guarded by its Gate lock. Topic
 * pushes drive the reconciliation: Live pushes reconcile state and announce new completions, Stale
 * pushes keep the last data, and LocalFallback pushes move pending work onto the local poller.
 * When the holder reconnects, each subscription already created hands its locally tracked
 * operations back to the holder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.Messages;
using Pelsara.App.Models;
using Pelsara.App.Replication;
using Pelsara.App.Rpc;
using Pelsara.ComputeClient.Models;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.Services;

/// <summary>
/// Topic-backed <see cref="IOperationMonitorService"/>: reads come from the holder's replicated
/// operations topic and tracking commands go to the holder; both fall
/// back to the wire decorator when the holder connection is down.
/// </summary>
public sealed class TopicOperationMonitorService : IOperationMonitorService
{
    private readonly IOperationMonitorService _decorated;
    private readonly ReplicatedTopicStore _store;
    private readonly IHolderConnection _holder;
    private readonly IMessenger _messenger;
    private readonly UiDispatch _uiDispatch;
    private readonly ILogger _log;

    /// <summary>
    /// A Lazy is stored rather than the CredentialTopic itself, so that racing first calls for one
    /// id share one Lazy and CreateSubscription, with its Changed handler, runs at most once even
    /// if GetOrAdd invokes its factory twice.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<CredentialTopic>> _topics = new();

    public TopicOperationMonitorService(
        IOperationMonitorService decorated,
        ReplicatedTopicStore store,
        IHolderConnection holder,
        IMessenger messenger,
        UiDispatch uiDispatch,
        ILogger log)
    {
        _decorated = decorated;
        _store = store;
        _holder = holder;
        _messenger = messenger;
        _uiDispatch = uiDispatch;
        _log = log;

        // Only the transition to Connected is acted on here; falling back to local tracking is
        // driven by topic freshness in OnTopicChanged instead.
        _holder.StateChanged += (_, state) =>
        {
            if (state == HolderConnectionState.Connected)
                HandOverAll();
        };
    }

    // ---- IOperationMonitorService ----

    public IReadOnlyCollection<ComputeOperation> GetPendingOperations(string clientId)
    {
        // Reading also subscribes, so pushes for this id are observed from the first query on.
        var topic = GetOrSubscribe(clientId);
        var snapshot = topic.Topic.Current;

        var fromTopic = snapshot?.Pending ?? Array.Empty<ComputeOperation>();
        // Completed ids from both sources filter the merged pending list, so an operation still
        // pending in one source but completed in the other is hidden. Example: topic pending {A,B}
        // and local completed {B} give {A}.
        var completedIds = (snapshot?.Completed ?? Array.Empty<ComputeOperation>())
            .Concat(_decorated.GetCompletedOperations(clientId) ?? Array.Empty<ComputeOperation>())
            .Select(o => o.Id)
            .ToHashSet();

        // Merge lists the topic's entries first, so the topic's copy wins when both sources carry
        // the same id.
        return Merge(fromTopic, _decorated.GetPendingOperations(clientId))
            .Where(o => !completedIds.Contains(o.Id))
            .ToArray();
    }

    public IReadOnlyCollection<ComputeOperation> GetCompletedOperations(string clientId)
    {
        var topic = GetOrSubscribe(clientId);
        return Merge(topic.Topic.Current?.Completed, _decorated.GetCompletedOperations(clientId));
    }

    public void TrackOperation(string operationId, string credentialsId)
    {
        // The subscription is ensured before the proxy check so the CredentialTopic exists to
        // record the id in either branch.
        var ct = GetOrSubscribe(credentialsId);
        var proxy = _holder.Proxy;
        if (proxy is null)
        {
            _log.LogTrace("No holder connected; tracking operation {operation} locally for connection {connection}",
                operationId, credentialsId);
            TrackLocally(ct, operationId, credentialsId);
            return;
        }

        _log.LogTrace("Forwarding operation {operation} to holder for connection {connection}",
            operationId, credentialsId);
        // The id is recorded as forwarded before the RPC starts, so a Live push or a reconnect
        // arriving meanwhile already sees it. TrackViaHolderAsync removes it again if the holder
        // rejects it or the call fails.
        lock (ct.Gate)
            ct.Forwarded.Add(operationId);
        // Not awaited; on rejection or failure TrackViaHolderAsync itself falls back to local
        // tracking.
        _ = TrackViaHolderAsync(proxy, ct, operationId, credentialsId);
    }

    public void RefreshOperation(string operationId, string credentialsId)
    {
        var proxy = _holder.Proxy;
        if (proxy is null)
        {
            _decorated.RefreshOperation(operationId, credentialsId);
            return;
        }

        // The holder's tracking copy is refreshed as well.
        _decorated.RefreshOperation(operationId, credentialsId);
        // Errors from the holder call are only logged at debug level by FireAndForgetAsync.
        FireAndForgetAsync(proxy.RefreshOperationAsync(credentialsId, operationId, CancellationToken.None), "RefreshOperation");
    }

    public async Task CancelOperation(string operationId, string credentialsId)
    {
        await _decorated.CancelOperation(operationId, credentialsId);
        // The refresh after cancelling updates the local copy and, when a holder is connected, the
        // holder's copy as well.
        RefreshOperation(operationId, credentialsId);
    }

    public void ForgetOperation(string operationId, string credentialsId)
    {
        _decorated.ForgetOperation(operationId, credentialsId);
        // Deliberately no holder involvement.
    }

    public void ClearCompletedOperations(string clientId)
    {
        // The local list is cleared even when no holder is connected.
        _decorated.ClearCompletedOperations(clientId);

        var proxy = _holder.Proxy;
        if (proxy is null)
            return;

        FireAndForgetAsync(proxy.ClearCompletedOperationsAsync(clientId, CancellationToken.None), "ClearCompletedOperations");
    }

    // ---- internals ----

    private CredentialTopic GetOrSubscribe(string credentialsId)
        => _topics.GetOrAdd(credentialsId, id => new Lazy<CredentialTopic>(() => CreateSubscription(id))).Value;

    private CredentialTopic CreateSubscription(string credentialsId)
    {
        _log.LogTrace("Subscribing to operations topic for connection {connection}", credentialsId);
        // One typed topic per credentials id, named by TopicNames.Operations.
        var typed = _store.GetTopic<OperationsSnapshot>(TopicNames.Operations(credentialsId));

        var ct = new CredentialTopic { Topic = typed };

        // The handler captures this CredentialTopic, so every push for the id updates the same
        // state object.
        typed.Changed += (_, e) => OnTopicChanged(credentialsId, ct, e);

        // Seed the known-completed set silently so records completed before this process
        // started don't count as "new" when the first push carries them.
        if (typed.Current is { } seed)
            SeedSilently(ct, seed);

        return ct;
    }

    private void OnTopicChanged(
        string credentialsId,
        CredentialTopic ct,
        TopicChangedEventArgs<OperationsSnapshot> e)
    {
        _log.LogTrace("Operations push for connection {connection}: freshness={freshness}, pending={pending}, completed={completed}",
            credentialsId, e.Freshness, e.Value.Pending.Length, e.Value.Completed.Length);

        // LocalFallback and Stale pushes return early; only other freshness values reach the
        // reconciliation below.
        if (e.Freshness == TopicFreshness.LocalFallback)
        {
            HandleFallback(credentialsId, ct, e.Value);
            return;
        }

        if (e.Freshness == TopicFreshness.Stale)
        {
            // Only the freshness is recorded, so the next Live push sees wasNotLive and
            // reconciles.
            lock (ct.Gate)
                ct.LastFreshness = TopicFreshness.Stale;
            return; // last known data stays in place
        }

        // The holder owns tracking now, so treat the topic contents as authoritative.
        var previouslyCompleted = (_decorated.GetCompletedOperations(credentialsId) ?? Array.Empty<ComputeOperation>())
            .Select(o => o.Id)
            .ToHashSet();

        // newlyCompleted collects operations that the push reports completed, that were not known
        // before, and that the local monitor had not completed, so each completion is announced
        // once.
        List<ComputeOperation> newlyCompleted = new();
        var resubmit = new List<string>();
        lock (ct.Gate)
        {
            // True after a Stale or LocalFallback push, which makes this push a recovery step.
            var wasNotLive = ct.LastFreshness != TopicFreshness.Live;
            ct.LastFreshness = TopicFreshness.Live;

            if (wasNotLive)
            {
                // Records completed while we were offline count as historical (we missed them).
                foreach (var id in previouslyCompleted)
                {
                    ct.KnownCompletedIds.Add(id);
                    ct.Forwarded.Remove(id);
                }
                // Ops forwarded while the holder was down are resubmitted below, unless the holder
                // lists them already.
                resubmit.AddRange(ct.Forwarded.Where(id =>
                    !e.Value.Pending.Concat(e.Value.Completed).Any(o => o.Id == id)));
                // Leaving fallback lets a later LocalFallback push adopt pending operations again.
                ct.InFallback = false;
            }

            // Operations the holder reports completed no longer need to be resubmitted on a later
            // recovery.
            foreach (var op in e.Value.Completed)
                ct.Forwarded.Remove(op.Id);

            // Until seeded, the first push's completions only form the baseline and are not
            // announced.
            if (!ct.Seeded)
            {
                foreach (var op in e.Value.Completed)
                    ct.KnownCompletedIds.Add(op.Id);
                ct.Seeded = true;
            }
            else
            {
                foreach (var op in e.Value.Completed)
                {
                    // HashSet.Add returns false for ids already known, so repeated pushes never
                    // re-announce. Example: known {A}, push completed {A,B}, local completed {}
                    // announces only B.
                    if (ct.KnownCompletedIds.Add(op.Id) && !previouslyCompleted.Contains(op.Id))
                        newlyCompleted.Add(op);
                }
            }
        }

        // Without a proxy the ids stay in Forwarded, so HandOverAll resubmits them on reconnect.
        if (resubmit.Count > 0)
        {
            var proxy = _holder.Proxy;
            if (proxy is not null)
            {
                foreach (var id in resubmit)
                    _ = TrackViaHolderAsync(proxy, ct, id, credentialsId);
            }
        }

        // Drops local tracking of operations the holder now lists and hands the rest of the local
        // ones to the holder.
        HandOver(credentialsId, ct, e.Value);

        // Messages are sent on the UI dispatcher; newlyCompleted was filled under the lock and is
        // only read from here.
        _uiDispatch.Invoke(() =>
        {
            _messenger.Send(new PendingOperationsChanged(credentialsId));
            _messenger.Send(new CompletedOperationsChanged(credentialsId));

            foreach (var op in newlyCompleted)
            {
                // Success means the status string equals the Completed enum name; any other status
                // is reported as unsuccessful.
                var wasSuccess = op.Status == OperationStatus.Completed.ToString();
                _messenger.Send(new OperationCompleted(op, wasSuccess));
            }
        });
    }

    /// <summary>
    /// Holder considered the connection gone: instead of serving possibly-stale data, track
    /// every operation the topic's snapshot knows as pending (including the ones we forwarded
    /// before) through the local poller and keep feeding the app from it.
    /// </summary>
    private void HandleFallback(string credentialsId, CredentialTopic ct, OperationsSnapshot lastSnapshot)
    {
        string[] adopt;
        lock (ct.Gate)
        {
            // Freshness is updated before the InFallback check, so repeated fallback pushes still
            // record it.
            ct.LastFreshness = TopicFreshness.LocalFallback;
            // Only the first fallback push adopts operations; later ones do nothing more until a
            // Live push clears InFallback.
            if (ct.InFallback)
                return;
            ct.InFallback = true;

            var completed = lastSnapshot.Completed.Select(o => o.Id).ToHashSet();
            // Adopts the snapshot's pending ids plus the forwarded ones, minus the snapshot's
            // completed ids, without duplicates. Example: pending {A}, forwarded {A,C}, completed
            // {C} gives {A}.
            adopt = lastSnapshot.Pending
                .Select(o => o.Id)
                .Concat(ct.Forwarded)
                .Where(id => !completed.Contains(id))
                .Distinct()
                .ToArray();
        }

        // Runs after Gate is released; TrackLocally takes the lock itself for its own update.
        foreach (var operationId in adopt)
            TrackLocally(ct, operationId, credentialsId);

        _uiDispatch.Invoke(() =>
        {
            _messenger.Send(new PendingOperationsChanged(credentialsId));
            _messenger.Send(new CompletedOperationsChanged(credentialsId));
        });
    }

    private void TrackLocally(CredentialTopic ct, string operationId, string credentialsId)
    {
        // LocalTracked lets HandOver later drop or hand over this id.
        lock (ct.Gate)
            ct.LocalTracked.Add(operationId);
        _decorated.TrackOperation(operationId, credentialsId);
    }

    private async Task TrackViaHolderAsync(IHolderRpc proxy, CredentialTopic ct, string operationId, string credentialsId)
    {
        bool rejected = false;
        try
        {
            // Caps the holder call at 10 seconds; a timeout surfaces as an exception and leads to
            // local tracking.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // True means the holder accepted; false means it could not resolve the connection.
            if (await proxy.TrackOperationAsync(credentialsId, operationId, cts.Token))
            {
                _log.LogTrace("Holder accepted tracking of operation {operation} for connection {connection}",
                    operationId, credentialsId);
                return;
            }

            _log.LogTrace(
                "Holder could not resolve connection {connection} (e.g. an elevated-only client); tracking operation {operation} locally",
                credentialsId, operationId);
            rejected = true;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "TrackOperation via holder failed; tracking locally");
        }

        // Both rejection and failure end here. Removing the id from Forwarded stops it from being
        // resubmitted. Only a rejection marks it HolderRejected, which makes HandOver skip it;
        // after an exception it stays eligible for handover.
        lock (ct.Gate)
        {
            ct.Forwarded.Remove(operationId);
            if (rejected)
                ct.HolderRejected.Add(operationId);
        }
        TrackLocally(ct, operationId, credentialsId);
    }

    /// <summary>
    /// Hands every locally tracked operation over to the (freshly connected) holder: ops the
    /// holder reports in its snapshot are dropped from local tracking, the rest get a
    /// TrackOperation call.
    /// </summary>
    private void HandOverAll()
    {
        // Iterates a point-in-time copy of the dictionary.
        foreach (var (credentialsId, lazy) in _topics.ToArray())
        {
            // Subscriptions not yet created are skipped rather than being created here.
            if (!lazy.IsValueCreated)
                continue;
            HandOver(credentialsId, lazy.Value, lazy.Value.Topic.Current, true);
        }
    }

    /// <param name="resubmitForwarded">
    /// On holder recovery, track snapshot-unknown operations that this client forwarded earlier
    /// again: the holder connection was down at the time, so nobody else resubmits them.
    /// </param>
    private void HandOver(string credentialsId, CredentialTopic ct, OperationsSnapshot? snapshot, bool resubmitForwarded = false)
    {
        var proxy = _holder.Proxy;
        if (proxy is null)
            return;

        // With no snapshot nothing counts as known, so every local operation not yet forwarded is
        // handed over.
        var known = snapshot is null
            ? new HashSet<string>()
            : snapshot.Pending.Concat(snapshot.Completed).Select(o => o.Id).ToHashSet();

        List<string> drop = new();
        List<string> handOver = new();

        lock (ct.Gate)
        {
            // Forwarded ids unknown to the snapshot are resubmitted only when the caller asks, as
            // HandOverAll does on reconnect.
            if (resubmitForwarded)
                handOver.AddRange(ct.Forwarded.Where(id => !known.Contains(id)));

            foreach (var operationId in ct.LocalTracked)
            {
                if (ct.HolderRejected.Contains(operationId))
                    continue;

                // Ids the holder already lists are dropped locally; a false result from
                // Forwarded.Add means the id was already forwarded, so it is not handed over
                // twice. Handed-over ids stay in LocalTracked until the holder lists them.
                if (known.Contains(operationId))
                    drop.Add(operationId);
                else if (ct.Forwarded.Add(operationId))
                    handOver.Add(operationId);
            }

            foreach (var operationId in drop)
                ct.LocalTracked.Remove(operationId);
        }

        foreach (var operationId in drop)
        {
            _log.LogTrace("Holder reports operation {operation}; dropping local tracking", operationId);
            // ForgetOperation on the local monitor stops local tracking for operations the holder
            // reports.
            _decorated.ForgetOperation(operationId, credentialsId);
        }

        foreach (var operationId in handOver)
        {
            _log.LogTrace("Handing locally tracked operation {operation} over to the holder", operationId);
            // Not awaited; rejection or failure falls back to local tracking inside
            // TrackViaHolderAsync.
            _ = TrackViaHolderAsync(proxy, ct, operationId, credentialsId);
        }
    }

    /// <summary>
    /// Awaits a discarded holder call so that its failure is logged at debug level instead of
    /// escaping.
    /// </summary>
    private async Task FireAndForgetAsync(Task task, string what)
    {
        try
        {
            await task;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "{what} via holder failed", what);
        }
    }

    private static void SeedSilently(CredentialTopic ct, OperationsSnapshot snapshot)
    {
        lock (ct.Gate)
        {
            // Whichever runs first, this seeding or the first Live push, sets the baseline of
            // completed ids, and the Seeded flag keeps the other from setting it again.
            if (ct.Seeded)
                return;
            foreach (var op in snapshot.Completed)
                ct.KnownCompletedIds.Add(op.Id);
            ct.Seeded = true;
        }
    }

    /// <summary>
    /// Concatenates both sources with null treated as empty and keeps the first occurrence of each
    /// id, preserving order.
    /// </summary>
    private static IReadOnlyCollection<ComputeOperation> Merge(
        IEnumerable<ComputeOperation>? fromTopic,
        IEnumerable<ComputeOperation>? fromLocal)
    {
        var seen = new HashSet<string>();
        var result = new List<ComputeOperation>();

        foreach (var op in (fromTopic ?? Array.Empty<ComputeOperation>()).Concat(fromLocal ?? Array.Empty<ComputeOperation>()))
        {
            if (seen.Add(op.Id))
                result.Add(op);
        }

        return result;
    }

    private sealed class CredentialTopic
    {
        public required IReplicatedTopic<OperationsSnapshot> Topic;
        public bool Seeded;
        public bool InFallback;
        /// <summary>
        /// The freshness of the latest push, compared against Live to detect recovery.
        /// </summary>
        public TopicFreshness LastFreshness;

        /// <summary>Ids this client has already announced as completed (Seeded guards first-time completions).</summary>
        public readonly HashSet<string> KnownCompletedIds = new();

        /// <summary>Op ids this client has forwarded tracking commands to the holder for.</summary>
        public readonly HashSet<string> Forwarded = new();

        /// <summary>Op ids this client is tracking through its local poller (fallback / holder unreachable).</summary>
        public readonly HashSet<string> LocalTracked = new();

        /// <summary>Op ids the holder couldn't resolve a connection for (elevated-only clients).</summary>
        public readonly HashSet<string> HolderRejected = new();

        /// <summary>
        /// Guards every flag and set in this object.
        /// </summary>
        public readonly object Gate = new();
    }
}
