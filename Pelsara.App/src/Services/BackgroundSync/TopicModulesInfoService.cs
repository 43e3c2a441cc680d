/*
 * Wraps a local modules info service. Reads prefer the replicated module-state topic, while
 * refreshes and update checks go to the holder over RPC; a missing proxy, a holder failure or a
 * missing or offline replica falls back to the wrapped service. Each replica change is copied into
 * the wrapped service through SetStates and announced on the UI thread as a SystemStateChanged
 * message.
 */
using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.Messages;
using Pelsara.App.Replication;
using Pelsara.App.Rpc;
using Pelsara.App.ViewModels.ViewData.Installations;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.Services.BackgroundSync;

/// <summary>
/// Foreground-mode <see cref="IModulesInfoService"/>: the holder publishes the
/// module-state topic through the synchronizer/applier, so reads come from the
/// replica and refresh/install requests are forwarded to the holder. Falls back
/// to the wrapped local implementation when the holder is unreachable or the
/// topic has not arrived yet. Active only in foreground mode.
/// </summary>
public sealed class TopicModulesInfoService : IModulesInfoService
{
    private readonly IModulesInfoService _decorated;
    private readonly IHolderConnection _holder;
    private readonly ReplicatedTopicStore _store;
    private readonly ILogger _log;
    private readonly IReplicatedTopic<ProductState[]> _topic;

    public TopicModulesInfoService(
        IModulesInfoService decorated,
        ReplicatedTopicStore store,
        IHolderConnection holder,
        IMessenger messenger,
        UiDispatch uiDispatch,
        ILogger log)
    {
        _decorated = decorated;
        _holder = holder;
        _store = store;
        _log = log;

        _topic = store.GetTopic<ProductState[]>(TopicNames.ModuleState);
        // Copying each replicated value into the wrapped service first keeps its states in line
        // with the replica before the UI is told about the change.
        _topic.Changed += (_, e) =>
        {
            _decorated.SetStates(e.Value);
            uiDispatch.Invoke(() =>
                messenger.Send(new SystemStateChanged(TopicNames.ModuleState)));
        };
    }

    public ValueTask<ProductState[]> GetCachedModulesState(CancellationToken cancellationToken)
    {
        // An offline replica, or one that has not arrived yet, leaves the read to the local cache.
        if (_topic is { Current: { } cached } topic && topic.Freshness != TopicFreshness.Offline)
            return new ValueTask<ProductState[]>(cached);

        return _decorated.GetCachedModulesState(cancellationToken);
    }

    public async ValueTask<ProductState[]> UpdatePsModulesState(
        bool localState,
        CancellationToken cancellationToken)
    {
        // With no proxy, the call goes straight to the local computation.
        var rpc = _holder.Proxy;
        if (rpc is not null)
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(
                    cancellationToken);
                // The holder refresh is capped at two minutes. That timeout cancels only the
                // linked token, so the filter below still catches it and falls back locally, while
                // cancellation by the caller propagates.
                cts.CancelAfter(TimeSpan.FromMinutes(2));

                var refreshed = await rpc.RefreshTopicAsync(
                    TopicNames.ModuleState,
                    onlineRefresh: !localState,
                    cts.Token);

                // Applying the snapshot updates the replica that Current reads from; if Current is
                // still null afterwards, the local computation runs as well.
                _store.Apply(refreshed);
                var current = _topic.Current;
                if (current is not null)
                    return current;
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                _log.LogDebug(ex, "Module state refresh via holder failed; computing locally");
            }
        }

        return await _decorated.UpdatePsModulesState(localState, cancellationToken);
    }

    public async ValueTask<bool> IsUpdatingModules(CancellationToken cancellationToken)
    {
        var rpc = _holder.Proxy;
        if (rpc is not null)
        {
            try
            {
                // There is no timeout here, unlike the refresh; only a holder error while the
                // caller has not cancelled leads to the local query.
                return await rpc.IsUpdatingModulesAsync(cancellationToken);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                _log.LogDebug(ex, "IsUpdatingModules via holder failed; querying locally");
            }
        }

        return await _decorated.IsUpdatingModules(cancellationToken);
    }

    /// <summary>
    /// States are passed straight to the wrapped service, the same path the topic's Changed handler
    /// uses.
    /// </summary>
    public void SetStates(ProductState[] productStates) =>
        _decorated.SetStates(productStates);
}
