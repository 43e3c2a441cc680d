/*
 * Wraps another system-info service so system info comes from a topic replicated from the holder,
 * with the wrapped service as fallback. Each topic change is copied into the wrapped service, can
 * raise its pending-restart flag, and is announced on the UI thread. Refreshes ask the holder
 * proxy, apply the snapshot to the shared store and read the topic back. Any holder failure, or a
 * null topic value, uses the wrapped service's local collection. Setting PendingRestart to true
 * also notifies the holder in the background.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.Messages;
using Pelsara.App.Replication;
using Pelsara.App.Rpc;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.Services.BackgroundSync;

// Topic-backed system-info service. This decorator consumes the system-info topic replicated from the holder.
public sealed class TopicSystemInfoService : ISystemInfoService
{
    private readonly ISystemInfoService _decorated;
    private readonly IHolderConnection _holder;
    private readonly ReplicatedTopicStore _store;
    private readonly ILogger _log;
    private readonly IReplicatedTopic<SystemInfo> _topic;

    public TopicSystemInfoService(ISystemInfoService decorated, ReplicatedTopicStore store,
        IHolderConnection holder, IMessenger messenger, UiDispatch uiDispatch, ILogger log)
    {
        _decorated = decorated;
        _holder = holder;
        _store = store;
        _log = log;
        _topic = store.GetTopic<SystemInfo>(TopicNames.SystemInfo);

        // A snapshot can only raise the pending-restart flag, never clear it. The flag is set on
        // _decorated directly rather than through this class's PendingRestart setter, so a change
        // that arrives from the holder is not sent back to it.
        _topic.Changed += (_, e) =>
        {
            _decorated.SetSystemInfo(e.Value);
            if (e.Value.HasPendingRestart)
                _decorated.PendingRestart = true;

            uiDispatch.Invoke(() => messenger.Send(new SystemStateChanged(TopicNames.SystemInfo)));
        };
    }

    public ValueTask<SystemInfo> GetCachedSystemInfo(CancellationToken cancellationToken)
    {
        var snapshot = _topic?.Current;
        if (snapshot is not null && _topic!.Freshness != TopicFreshness.Offline)
            return new ValueTask<SystemInfo>(snapshot);

        // Offline or no snapshot - local fallback keeps functionality when the holder is unreachable.
        return _decorated.GetCachedSystemInfo(cancellationToken);
    }

    public async ValueTask<SystemInfo> UpdateSystemInformation(CancellationToken cancellationToken)
    {
        var proxy = _holder.Proxy;
        if (proxy is not null)
        {
            // Errors are swallowed only while the caller's token is uncancelled, including the
            // two-minute timeout from the linked source; caller cancellation propagates.
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                cts.CancelAfter(TimeSpan.FromMinutes(2));

                // Unlike the product-state refresh, this call always passes false for the flag.
                var snapshot = await proxy.RefreshTopicAsync(TopicNames.SystemInfo, false, cts.Token);
                _store.Apply(snapshot);

                var refreshed = _topic.Current;
                if (refreshed is not null) return refreshed;
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                _log.LogDebug(ex, "System info refresh via holder failed; collecting locally");
            }
        }

        return await _decorated.UpdateSystemInformation(cancellationToken);
    }

    public bool HasInternetConnection()
        => _decorated.HasInternetConnection();

    /// <summary>
    /// The getter reads the wrapped service's flag. Setting true also notifies the holder when a
    /// proxy is connected, without awaiting the call; setting false only updates the local flag.
    /// </summary>
    public bool PendingRestart
    {
        get => _decorated.PendingRestart;
        set
        {
            _decorated.PendingRestart = value;
            if (value)
            {
                var proxy = _holder.Proxy;
                if (proxy is not null)
                    _ = NotifyPendingRestartAsync(proxy);
            }
        }
    }

    /// <summary>
    /// The notification runs with CancellationToken.None and no timeout, and any failure is only
    /// logged at debug level, so the setter never observes it.
    /// </summary>
    private async Task NotifyPendingRestartAsync(IHolderRpc proxy)
    {
        try
        {
            await proxy.SetPendingRestartAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Failed to notify holder of pending restart");
        }
    }

    /// <summary>
    /// This passes straight to the wrapped service; it neither updates the topic nor sends a UI
    /// message.
    /// </summary>
    public void SetSystemInfo(SystemInfo systemInfo)
        => _decorated.SetSystemInfo(systemInfo);
}
