/*
 * Apply keeps the newest snapshot for each server epoch, deserializes its JSON under one lock,
 * marks the topic Live and raises Changed after releasing the lock. Mark changes only freshness.
 * GetAsync returns the current value or waits for the first non-null one.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Pelsara.App.Rpc;

namespace Pelsara.App.Replication;

/// <summary>
/// Client-side replica of a single topic. Applies versioned snapshots,
/// ignoring anything that is not newer than what is already current.
/// </summary>
internal sealed class ReplicatedTopic<T> : IReplicatedTopic<T>, IReplicatedTopicInternal where T : class
{
    private readonly object _gate = new();
    /// <summary>
    /// Epoch and version of the last accepted snapshot; a snapshot from a new epoch replaces both,
    /// whatever its version.
    /// </summary>
    private Guid _epoch;
    private long _version;
    private T? _current;
    private TopicFreshness _freshness = TopicFreshness.Stale;
    /// <summary>
    /// Created by GetAsync only while no value exists, and completed by the first Apply that yields
    /// a value.
    /// </summary>
    private TaskCompletionSource<T>? _firstValue;

    public ReplicatedTopic(string topic)
    {
        Topic = topic;
    }

    public string Topic { get; }

    public T? Current
    {
        get { lock (_gate) return _current; }
    }

    public long Version
    {
        get { lock (_gate) return _version; }
    }

    public TopicFreshness Freshness
    {
        get { lock (_gate) return _freshness; }
    }

    public event EventHandler<TopicChangedEventArgs<T>>? Changed;

    public bool Apply(TopicSnapshot snapshot)
    {
        T value;
        long version;
        TopicFreshness freshness;
        TaskCompletionSource<T>? firstValue = null;

        lock (_gate)
        {
            // a new server epoch always restarts the version sequence
            if (snapshot.Epoch == _epoch && snapshot.Version <= _version)
                return false;

            // For example, at epoch E version 5, snapshots E/5 and E/3 are dropped, while E/6 and
            // F/1 from a new epoch F are taken.
            _epoch = snapshot.Epoch;
            _version = snapshot.Version;
            // A null payload is still accepted and clears the value, but Apply then returns false
            // and raises no event.
            _current = snapshot.PayloadJson is null
                ? null
                : JsonSerializer.Deserialize<T>(snapshot.PayloadJson);
            _freshness = TopicFreshness.Live;

            value = _current!;
            version = _version;
            freshness = _freshness;

            if (value is not null && _firstValue is { Task.IsCompleted: false })
                firstValue = _firstValue;
        }

        // The waiter is completed and the event raised outside the lock, so handlers never run
        // while _gate is held.
        firstValue?.TrySetResult(value!);

        if (value is not null)
            Changed?.Invoke(this, new TopicChangedEventArgs<T>(value, version, freshness));

        return value is not null;
    }

    public void Mark(TopicFreshness freshness)
    {
        T value;
        long version;

        lock (_gate)
        {
            // Marking the same freshness twice does nothing, so no duplicate events are raised.
            if (_freshness == freshness)
                return;

            _freshness = freshness;
            value = _current!;
            version = _version;
        }

        if (value is not null)
            Changed?.Invoke(this, new TopicChangedEventArgs<T>(value, version, freshness));
    }

    public ValueTask<T> GetAsync(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            if (_current is not null)
                return new ValueTask<T>(_current);

            _firstValue ??= new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        return new ValueTask<T>(_firstValue.Task.WaitAsync(cancellationToken));
    }
}
