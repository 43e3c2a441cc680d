/*
 * Wraps another product-info service so install state comes from a product-state topic replicated
 * from the holder, with the wrapped service as fallback. Each topic change is pushed into the
 * wrapped service's SetStates and announced on the UI thread. Refreshes go through the holder
 * proxy when one is connected, apply the returned snapshot to the shared ReplicatedTopicStore,
 * then read the result back from the topic. A holder failure, or a null topic value, falls through
 * to the wrapped service's local computation. GetProductInfo and SetStates pass straight through.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.Messages;
using Pelsara.App.Replication;
using Pelsara.App.ViewModels.ViewData.Installations;
using Pelsara.App.Rpc;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.Services.BackgroundSync;

// Topic-backed product-info service. This decorator consumes the product-state topic replicated from the holder.
public sealed class TopicProductInfoService : IProductInfoService
{
    private readonly IProductInfoService _decorated;
    private readonly IHolderConnection _holder;
    private readonly ReplicatedTopicStore _store;
    private readonly ILogger _log;
    private readonly IReplicatedTopic<ProductState[]> _topic;

    public TopicProductInfoService(IProductInfoService decorated, ReplicatedTopicStore store,
        IHolderConnection holder, IMessenger messenger, UiDispatch uiDispatch, ILogger log)
    {
        _decorated = decorated;
        _holder = holder;
        _store = store;
        _log = log;
        _topic = store.GetTopic<ProductState[]>(TopicNames.ProductState);

        // Each replicated change is copied into the wrapped service first, so its local cache
        // matches the topic. A SystemStateChanged message is then sent through uiDispatch, so
        // subscribers get it on the UI dispatcher.
        _topic.Changed += (_, e) =>
        {
            _decorated.SetStates(e.Value);
            uiDispatch.Invoke(() => messenger.Send(new SystemStateChanged(TopicNames.ProductState)));
        };
    }

    public ValueTask<ProductInfo> GetProductInfo(string product, string component, string? version = null,
        CancellationToken cancellationToken = default)
        => _decorated.GetProductInfo(product, component, version, cancellationToken);

    public ValueTask<ProductState[]> GetCachedInstallState(CancellationToken cancellationToken)
    {
        var snapshot = _topic?.Current;
        // The topic snapshot is used only when it is non-null and the topic is not Offline;
        // otherwise the wrapped service's cached state is returned.
        if (snapshot != null && _topic!.Freshness != TopicFreshness.Offline)
            return new ValueTask<ProductState[]>(snapshot);

        return _decorated.GetCachedInstallState(cancellationToken);
    }

    public async ValueTask<ProductState[]> UpdateInstallState(bool localState, CancellationToken cancellationToken)
    {
        var proxy = _holder.Proxy;
        if (proxy is not null)
        {
            // The catch filter swallows errors only while the caller's token is not cancelled, so
            // caller cancellation propagates instead of triggering the local fallback.
            try
            {
                // The linked source caps the holder call at two minutes while still honouring the
                // caller's token. A timeout throws while the caller's token is uncancelled, so the
                // catch logs it and falls back locally.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                cts.CancelAfter(TimeSpan.FromMinutes(2));

                // The holder is passed the negation of localState.
                var snapshot = await proxy.RefreshTopicAsync(TopicNames.ProductState, !localState, cts.Token);
                // The snapshot is applied to the store before _topic.Current is read, so the
                // result comes from the topic; if Current is still null, control drops to the
                // wrapped service.
                _store.Apply(snapshot);

                var refreshed = _topic.Current;
                if (refreshed is not null) return refreshed;
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                _log.LogDebug(ex, "Product state refresh via holder failed; computing locally");
            }
        }

        return await _decorated.UpdateInstallState(localState, cancellationToken);
    }

    public async ValueTask<bool> IsUpdatingProducts(CancellationToken cancellationToken)
    {
        var proxy = _holder.Proxy;
        if (proxy is not null)
        {
            // There is no timeout here: the call waits as long as the caller's token allows, and a
            // non-cancellation failure falls back to the wrapped service.
            try { return await proxy.IsUpdatingProductsAsync(cancellationToken); }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                _log.LogDebug(ex, "IsUpdatingProducts via holder failed; querying locally");
            }
        }

        return await _decorated.IsUpdatingProducts(cancellationToken);
    }

    public void SetStates(ProductState[] responseProductStates)
        => _decorated.SetStates(responseProductStates);
}
