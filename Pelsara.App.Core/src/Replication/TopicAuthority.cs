/*
 * Owns the server copy of one topic. Publish raises the version under _gate, stores the value and
 * passes a JSON snapshot to the registry after leaving the lock. InvalidateAsync fetches a fresh
 * value from the provider and publishes it. The epoch is a new Guid for each instance, so replicas
 * accept its versions even when they are lower than ones from an older authority.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Pelsara.App.Rpc;

namespace Pelsara.App.Replication;

/// <summary>
/// Service-side, versioned boundary for a typed topic. Every payload that
/// changes is stamped with the next version before it is broadcast.
/// </summary>
public sealed class TopicAuthority<T> : ITopicAuthority<T> where T : class
{
    private readonly Func<TopicRefreshKind, CancellationToken, ValueTask<T>> _provider;
    private readonly ITopicRegistry _registry;
    /// <summary>
    /// _lock lets only one InvalidateAsync refresh run at a time across its await, while _gate is a
    /// short plain lock around the version bump and the snapshot.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly object _gate = new();

    public TopicAuthority(string topic, Func<TopicRefreshKind, CancellationToken, ValueTask<T>> provider, ITopicRegistry registry)
    {
        _provider = provider;
        _registry = registry;
        Topic = topic;
        Epoch = Guid.NewGuid();
    }

    public string Topic { get; }

    public Guid Epoch { get; }

    public long Version { get; private set; }

    public T? Current { get; private set; }

    public void Publish(T value)
    {
        TopicSnapshot snapshot;
        lock (_gate)
        {
            // Every call increments the version, even when the value is unchanged.
            Version++;
            Current = value;
            snapshot = SnapshotLocked();
        }

        _registry.NotifyPublished(snapshot);
    }

    public async Task InvalidateAsync(TopicRefreshKind kind, CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // If the provider throws, nothing is published and the semaphore is still released.
            var value = await _provider(kind, cancellationToken).ConfigureAwait(false);
            Publish(value);
        }
        finally
        {
            _lock.Release();
        }
    }

    public TopicSnapshot GetSnapshot()
    {
        lock (_gate)
            return SnapshotLocked();
    }

    private TopicSnapshot SnapshotLocked()
    {
        // A null Current goes out as a null payload, which replicas treat as clearing their value.
        var json = Current is null ? null : JsonSerializer.Serialize(Current);
        return new TopicSnapshot(Topic, Epoch, Version, json);
    }
}
