/*
 * Immutable event data holding a replica's value, with the version and freshness it had when the
 * event was raised.
 */
using System;

namespace Pelsara.App.Replication;

public sealed class TopicChangedEventArgs<T>(T value, long version, TopicFreshness freshness) : EventArgs where T : class
{
    public T Value { get; } = value;
    public long Version { get; } = version;
    public TopicFreshness Freshness { get; } = freshness;
}
